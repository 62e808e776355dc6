/*
 * Removes one identifier's rights from a folder given by path; the folder and the identifier are
 * each quoted, and no reply data is kept.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// DELETEACL (RFC 4314 3.2): removes the identifier's entry.
    /// </summary>
    public class CmdDeleteAcl : ImapCommand
    {
        private readonly string m_folder;
        private readonly string m_user;

        public CmdDeleteAcl(string folder, string user)
        {
            m_folder = folder;
            m_user = user;
        }

        protected override string CommandText
        {
            get { return string.Format("DELETEACL {0} {1}", Quote(m_folder), Quote(m_user)); }
        }
    }
}
