using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-SETDEFAULT "mailbox": the folder becomes the default of its type.
    /// </summary>
    public class CmdSetDefault : ImapCommand
    {
        private readonly string m_path;

        public CmdSetDefault(Folder folder)
        {
            m_path = folder.FullPath;
        }

        protected override string CommandText
        {
            get { return "X-ZVX-SETDEFAULT " + Quote(m_path); }
        }
    }
}
