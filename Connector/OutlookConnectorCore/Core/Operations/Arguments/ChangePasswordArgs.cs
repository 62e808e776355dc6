namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    /// <summary>
    /// Result of ChangePassword; false also when the line is not secured.
    /// </summary>
    public class ChangePasswordArgs : ThreadOperationCompletedEventArgs
    {
        /// <summary>
        /// Property used for validing results of password change.
        /// </summary>
        public bool Success
        {
            set;get;
        }
    }
}
