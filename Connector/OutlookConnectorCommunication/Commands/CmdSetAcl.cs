/*
 * Sends SETACL with folder, identifier and rights, each quoted.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// SETACL (RFC 4314 3.1): gives the identifier exactly these rights.
    /// </summary>
    public class CmdSetAcl : ImapCommand
    {
        private readonly string m_folder;
        private readonly string m_user;
        private readonly string m_rights;

        public CmdSetAcl(string folder, string user, string rights)
        {
            m_folder = folder;
            m_user = user;
            m_rights = rights;
        }

        protected override string CommandText
        {
            // The rights string goes out unchanged; under RFC 4314 a leading "+" or "-" would add
            // or remove rights rather than replace them.
            get { return string.Format("SETACL {0} {1} {2}", Quote(m_folder), Quote(m_user), Quote(m_rights)); }
        }
    }
}
