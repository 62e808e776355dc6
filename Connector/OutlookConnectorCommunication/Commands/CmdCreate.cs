/*
 * Creates the given folder on the server under its quoted full path.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// CREATE (RFC 3501 6.3.3) of the folder's FullPath.
    /// </summary>
    public class CmdCreate : ImapCommand
    {
        private readonly string m_path;

        public CmdCreate(Folder folder)
        {
            // The path is copied here, so later changes to the folder's FullPath do not affect
            // this command.
            m_path = folder.FullPath;
        }

        protected override string CommandText
        {
            get { return "CREATE " + Quote(m_path); }
        }
    }
}
