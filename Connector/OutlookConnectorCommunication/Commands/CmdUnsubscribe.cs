using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-UNSUBSCRIBE "email" "folder": drops a subscribed folder.
    /// </summary>
    public class CmdUnsubscribe : CmdSubscribe
    {
        public CmdUnsubscribe(Subscription subscription)
            : base(subscription)
        {
        }

        protected override string Verb
        {
            get { return "X-ZVX-UNSUBSCRIBE"; }
        }
    }
}
