/*
 * Holds two paths captured at construction and sends them, quoted, as one RENAME.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// RENAME (RFC 3501 6.3.5) from the folder's FullPath to the new path.
    /// </summary>
    public class CmdRename : ImapCommand
    {
        private readonly string m_path;
        private readonly string m_newPath;

        public CmdRename(Folder folder, string newPath)
        {
            // Copied here, so a later change to folder.FullPath, such as after this rename, does
            // not alter the command text.
            m_path = folder.FullPath;
            m_newPath = newPath;
        }

        protected override string CommandText
        {
            get { return string.Format("RENAME {0} {1}", Quote(m_path), Quote(m_newPath)); }
        }
    }
}
