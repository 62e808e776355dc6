using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-SUBSCRIBE "email" "folder": adds another user's shared folder (or a
    /// public one, email "public") to the user's folders.
    /// </summary>
    public class CmdSubscribe : ImapCommand
    {
        private readonly Subscription m_subscription;

        public CmdSubscribe(Subscription subscription)
        {
            m_subscription = subscription;
        }

        protected virtual string Verb
        {
            get { return "X-ZVX-SUBSCRIBE"; }
        }

        protected override string CommandText
        {
            get { return string.Format("{0} {1} {2}", Verb, Quote(m_subscription.Email), Quote(m_subscription.Folder)); }
        }
    }
}
