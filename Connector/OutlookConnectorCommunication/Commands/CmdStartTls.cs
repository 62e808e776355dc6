using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// STARTTLS (RFC 3501 6.2.1): after OK the client negotiates TLS on the same stream.
    /// </summary>
    public class CmdStartTls : ImapCommand
    {
        protected override string CommandText
        {
            get { return "STARTTLS"; }
        }
    }
}
