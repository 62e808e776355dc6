using System.Collections.Generic;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-SUBSCRIBED: the users subscribed to one of the user's folders, in the
    /// same replies as X-ZVX-SUGGESTED.
    /// </summary>
    public class CmdSubscribedContacts : CmdSuggestedContacts
    {
        public List<UserPermissions> SubscribedContacts
        {
            get { return m_contacts; }
        }

        protected override string CommandText
        {
            get { return "X-ZVX-SUBSCRIBED"; }
        }
    }
}
