using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// NOOP (RFC 3501 6.1.2): keeps the connection alive.
    /// </summary>
    public class CmdNoop : ImapCommand
    {
        protected override string CommandText
        {
            get { return "NOOP"; }
        }
    }
}
