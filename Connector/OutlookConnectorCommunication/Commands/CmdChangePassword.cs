/*
 * Sends the vendor password-change command with both passwords quoted; nothing is read from the
 * reply.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-PASSWORD "old" "new"; both passwords are kept out of the log.
    /// </summary>
    public class CmdChangePassword : ImapCommand
    {
        private readonly string m_oldPassword;
        private readonly string m_newPassword;

        public CmdChangePassword(string oldPassword, string newPassword)
        {
            m_oldPassword = oldPassword;
            m_newPassword = newPassword;
            // With normal logging off and a masked text in its place, the log shows the command
            // name but neither password.
            IsLogged = false;
            AlternativeLog = "X-ZVX-PASSWORD **** ****";
        }

        protected override string CommandText
        {
            get { return string.Format("X-ZVX-PASSWORD {0} {1}", Quote(m_oldPassword), Quote(m_newPassword)); }
        }
    }
}
