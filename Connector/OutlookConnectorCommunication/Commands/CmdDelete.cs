/*
 * Removes the given folder on the server under its quoted full path.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// DELETE (RFC 3501 6.3.4) of the folder's FullPath.
    /// </summary>
    public class CmdDelete : ImapCommand
    {
        private readonly string m_path;

        public CmdDelete(Folder folder)
        {
            // FullPath is read only here, so a folder renamed afterwards is still deleted under
            // the path it had at construction.
            m_path = folder.FullPath;
        }

        protected override string CommandText
        {
            get { return "DELETE " + Quote(m_path); }
        }
    }
}
