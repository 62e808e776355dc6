using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// LOGOUT (RFC 3501 6.1.3): the server answers BYE, then OK.
    /// </summary>
    public class CmdLogout : ImapCommand
    {
        protected override string CommandText
        {
            get { return "LOGOUT"; }
        }
    }
}
