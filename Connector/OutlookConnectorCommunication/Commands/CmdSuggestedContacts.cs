/*
 * Sends a fixed vendor command and collects one UserPermissions per untagged contact reply into a
 * list that each run starts empty.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-SUGGESTED: the users a folder can be shared with, one reply each:
    /// * X-ZVX-CONTACT "email" "name".
    /// </summary>
    public class CmdSuggestedContacts : ImapCommand
    {
        /// <summary>
        /// Protected so the subclass for subscribed contacts exposes this same list.
        /// </summary>
        protected List<UserPermissions> m_contacts;

        public List<UserPermissions> SuggestedContacts
        {
            get { return m_contacts; }
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            m_contacts = new List<UserPermissions>();
        }

        protected override string CommandText
        {
            get { return "X-ZVX-SUGGESTED"; }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            // Only replies of exactly three parts count; the email at index 1 is kept, with an
            // empty second argument, and the name at index 2 is not read.
            if (parts.Count == 3 && string.Compare(parts[0] as string, "X-ZVX-CONTACT", true) == 0)
            {
                m_contacts.Add(new UserPermissions(ImapParser.AsText(parts[1]), string.Empty));
            }
        }
    }
}
