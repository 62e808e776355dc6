namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// State of the item
    /// </summary>
    public enum ItemState
    {
        /// <summary>
        /// Item failed
        /// </summary>
        Failed = 0,

        /// <summary>
        /// Item completed
        /// </summary>
        Completed,
    }
}
