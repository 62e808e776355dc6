using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-PRIVATEBUSY: turns private busy on for the session.
    /// </summary>
    public class CmdXZaltavexPrivateBusy : ImapCommand
    {
        protected override string CommandText
        {
            get { return "X-ZVX-PRIVATEBUSY"; }
        }
    }
}
