namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    /// <summary>
    /// Result of SubscribeContact; the AND of all per-folder results.
    /// </summary>
    public class SubscribeEventArgs : ThreadOperationCompletedEventArgs
    {
        /// <summary>
        /// Property used for validing results of subscribtion.
        /// </summary>
        public bool Success
        {
            set;get;
        }
    }
}
