namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Type of the ProgressBar.
    /// </summary>
    public enum ProgressType
    {
        /// <summary>
        /// Continual-ProgressBar.
        /// </summary>
        Continual = 0,
        /// <summary>
        /// Endless-ProgressBAr.
        /// </summary>
        Marquee
    }
}
