using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// EXPUNGE (RFC 3501 6.4.3) in the folder selected last.
    /// </summary>
    public class CmdExpunge : ImapCommand
    {
        protected override string CommandText
        {
            get { return "EXPUNGE"; }
        }
    }
}
