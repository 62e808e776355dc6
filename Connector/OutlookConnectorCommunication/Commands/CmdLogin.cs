/*
 * Sends the user name and password as two quoted arguments of a single LOGIN, while logging a
 * masked form.
 */
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// LOGIN (RFC 3501 6.2.3); the password is kept out of the log.
    /// </summary>
    public class CmdLogin : ImapCommand
    {
        private readonly string m_username;
        private readonly string m_password;

        public CmdLogin(string username, string password)
        {
            m_username = username;
            m_password = password;
            IsLogged = false;
            // Only this text, with the user name but four asterisks, stands in for the command in
            // the log; CommandText still carries the real password.
            AlternativeLog = string.Format("LOGIN {0} ****", username);
        }

        protected override string CommandText
        {
            get { return string.Format("LOGIN {0} {1}", Quote(m_username), Quote(m_password)); }
        }
    }
}
