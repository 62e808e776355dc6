/*
 * Asks for the session's rights on one folder and folds the rights string of each MYRIGHTS reply
 * into a SessionRights bit set.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// MYRIGHTS (RFC 4314 3.5): the session's rights on the folder, one SessionRights bit per
    /// right letter (c and d are the virtual rights of RFC 2086).
    /// </summary>
    public class CmdMyRights : ImapCommand
    {
        /// <summary>
        /// Each letter's index selects the flag at the same index of m_rights, so both must keep
        /// the same order and length (13).
        /// </summary>
        private const string m_letters = "lrswipktexacd";

        private static readonly SessionRights[] m_rights =
        {
            SessionRights.iaclLookup, SessionRights.iaclRead, SessionRights.iaclKeep, SessionRights.iaclWrite,
            SessionRights.iaclInsert, SessionRights.iaclPost, SessionRights.iaclCreate, SessionRights.iaclDelete,
            SessionRights.iaclExpunge, SessionRights.iaclDeleteMailbox, SessionRights.iaclAdminister,
            SessionRights.iaclvCreate, SessionRights.iaclvDelete
        };

        private readonly string m_path;

        public SessionRights Rights { get; private set; }

        public CmdMyRights(Folder folder)
        {
            // The path is read once here; a later change to the folder's FullPath does not alter
            // the command.
            m_path = folder.FullPath;
        }

        protected override string CommandText
        {
            get { return "MYRIGHTS " + Quote(m_path); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            if (parts.Count >= 3 && string.Compare(parts[0] as string, "MYRIGHTS", true) == 0)
            {
                // Rights is cleared per matching reply, so the last MYRIGHTS reply alone decides
                // the result.
                Rights = 0;
                foreach (char letter in ImapParser.AsText(parts[2]) ?? string.Empty)
                {
                    // For "lrswi" the result is Lookup|Read|Keep|Write|Insert; letters not in
                    // m_letters, including upper-case ones, are ignored.
                    int index = m_letters.IndexOf(letter);
                    if (index >= 0)
                    {
                        Rights |= m_rights[index];
                    }
                }
            }
        }
    }
}
