using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.Enums;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// AUTHENTICATE GSSAPI (RFC 4752) for single sign-on. No Kerberos ticket source is reachable
    /// from here, so the exchange is cancelled at the first challenge ("*", RFC 3501 6.2.2); the
    /// server's BAD sends the client on to CRAM-MD5 or LOGIN.
    /// </summary>
    public class CmdGssApi : ImapCommand
    {
        private bool m_cancelled;

        public CmdGssApi(string hostname)
        {
            AlternativeLog = "AUTHENTICATE GSSAPI";
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            m_cancelled = false;
        }

        protected override string CommandText
        {
            get { return "AUTHENTICATE GSSAPI"; }
        }

        public override string GetCommandString()
        {
            return m_cancelled ? "*" : base.GetCommandString();
        }

        protected override void OnContinuation(string text)
        {
            m_cancelled = true;
            CurrentCommandState = CommandState.Continue;
        }
    }
}
