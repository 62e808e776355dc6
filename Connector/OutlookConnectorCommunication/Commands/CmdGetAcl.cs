/*
 * Reads a folder's access list into two views built side by side: a case-insensitive map from
 * identifier to rights and a list of UserPermissions. InitializeCommandState creates both fresh,
 * so they are null until the command is initialized and empty on a rerun until ACL lines arrive.
 */
using System;
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// GETACL (RFC 4314 3.3): the folder's entries as identifier to rights (Acls) and as
    /// UserPermissions. A folder with no entry of its own inherits its rights (IsInheritted).
    /// </summary>
    public class CmdGetAcl : ImapCommand
    {
        private readonly string m_path;

        public Dictionary<string, string> Acls { get; private set; }

        public List<UserPermissions> UserPermissions { get; private set; }

        public bool IsInheritted
        {
            get { return Acls.Count == 0; }
        }

        public CmdGetAcl(Folder folder)
        {
            m_path = folder.FullPath;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            Acls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            UserPermissions = new List<UserPermissions>();
        }

        protected override string CommandText
        {
            get { return "GETACL " + Quote(m_path); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            // Only parsed ACL lines with at least the keyword and the mailbox are used; other
            // untagged lines are skipped.
            if (parts.Count < 2 || string.Compare(parts[0] as string, "ACL", true) != 0)
            {
                return;
            }
            // Pairs start after the mailbox: parts [ACL, INBOX, user1, lr, user2, lrsw] give two
            // entries, and an unpaired last part is ignored.
            for (int i = 2; i + 1 < parts.Count; i += 2)
            {
                string identifier = ImapParser.AsText(parts[i]);
                string rights = ImapParser.AsText(parts[i + 1]);
                // Identifiers that differ only in case overwrite one Acls entry, but each of them
                // still adds its own entry to UserPermissions.
                Acls[identifier] = rights;
                UserPermissions.Add(new UserPermissions(identifier, rights));
            }
        }
    }
}
