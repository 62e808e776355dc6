/*
 * Event arguments reporting whether a contact call succeeded.
 */
namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    public class CallContactEventArgs : ThreadOperationCompletedEventArgs
    {
        public bool Success
        {
            set;get;
        }

        public CallContactEventArgs() : base(){}
    }
}
