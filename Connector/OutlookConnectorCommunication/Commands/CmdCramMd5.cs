/*
 * Runs a CRAM-MD5 login as two exchanges: the AUTHENTICATE command, then one answer line.
 * OnContinuation computes the answer from the server's challenge and sets Continue.
 * GetCommandString then returns that answer instead of the command. InitializeCommandState clears
 * the answer, so a rerun starts with the command again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.Enums;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// AUTHENTICATE CRAM-MD5 (RFC 2195): the server's Base64 challenge is answered with
    /// Base64("user " + hex HMAC-MD5 of the challenge keyed by the password).
    /// </summary>
    public class CmdCramMd5 : ImapCommand
    {
        private readonly string m_username;
        private readonly string m_password;
        private string m_answer;

        public CmdCramMd5(string username, string password)
        {
            m_username = username;
            // A null password is treated as empty, so the HMAC key is an empty byte array.
            m_password = password ?? string.Empty;
            IsLogged = false;
            // The log shows the user name but neither the password nor the answer.
            AlternativeLog = string.Format("AUTHENTICATE CRAM-MD5 ({0})", username);
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            m_answer = null;
        }

        protected override string CommandText
        {
            get { return "AUTHENTICATE CRAM-MD5"; }
        }

        public override string GetCommandString()
        {
            return m_answer ?? base.GetCommandString();
        }

        protected override void OnContinuation(string text)
        {
            try
            {
                using (HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(m_password)))
                {
                    // BitConverter turns the 16-byte hash into "AB-CD-..." text; removing the
                    // dashes and lowering the case leaves the 32 lowercase hex characters the
                    // answer needs.
                    string digest = BitConverter.ToString(hmac.ComputeHash(Convert.FromBase64String(text))).Replace("-", "").ToLowerInvariant();
                    m_answer = Convert.ToBase64String(Encoding.UTF8.GetBytes(m_username + " " + digest));
                }
            }
            catch (FormatException)
            {
                // A challenge that is no Base64 is cancelled (RFC 3501 6.2.2); the server then
                // answers BAD.
                m_answer = "*";
            }
            CurrentCommandState = CommandState.Continue;
        }
    }
}
