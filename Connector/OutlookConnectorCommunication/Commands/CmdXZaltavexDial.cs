/*
 * Sends a vendor command carrying a number and an address, each quoted, and reads nothing from the
 * replies.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-DIAL "number" "address": the server places the call.
    /// </summary>
    public class CmdXZaltavexDial : ImapCommand
    {
        private readonly string m_number;
        private readonly string m_address;

        public CmdXZaltavexDial(string number, string address)
        {
            // Both values are stored as given and are only quoted when the command text is built.
            m_number = number;
            m_address = address;
        }

        protected override string CommandText
        {
            get { return string.Format("X-ZVX-DIAL {0} {1}", Quote(m_number), Quote(m_address)); }
        }
    }
}
