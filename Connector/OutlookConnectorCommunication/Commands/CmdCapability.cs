/*
 * Asks the server what it supports and answers yes/no questions from the words gathered. Each
 * untagged CAPABILITY line adds its words after the first to one case-insensitive set.
 * InitializeCommandState empties that set, so a rerun reflects only the latest answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// CAPABILITY (RFC 3501 6.1.1): what the server offers, including the vendor commands by
    /// their names (X-ZVX-PRIVATEBUSY, X-ZVX-PASSWORD, X-ZVX-PROVISIONS).
    /// </summary>
    public class CmdCapability : ImapCommand
    {
        private HashSet<string> m_capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool CanDoPrivateBusy { get { return Has("X-ZVX-PRIVATEBUSY"); } }

        public bool CanDoStartTls { get { return Has("STARTTLS"); } }

        public bool CanDoPasswordChange { get { return Has("X-ZVX-PASSWORD"); } }

        public bool LoginDisabled { get { return Has("LOGINDISABLED"); } }

        public bool CanDoSso { get { return Has("AUTH=GSSAPI"); } }

        public bool CanDoCramMD5 { get { return Has("AUTH=CRAM-MD5"); } }

        /// <summary>
        /// Login counts as possible only when some capability was received and LOGINDISABLED is
        /// absent; before any answer it is false.
        /// </summary>
        public bool CanDoLogin { get { return !LoginDisabled && m_capabilities.Count > 0; } }

        public bool CanDoProvisions { get { return Has("X-ZVX-PROVISIONS"); } }

        public bool CanDoObjectId { get { return Has("OBJECTID"); } }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            m_capabilities.Clear();
        }

        protected override string CommandText
        {
            get { return "CAPABILITY"; }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            string[] words = response.Split(' ');
            // Untagged lines of other kinds are ignored, and the keyword is matched without regard
            // to case.
            if (string.Compare(words[0], "CAPABILITY", true) == 0)
            {
                m_capabilities.UnionWith(words.Skip(1));
            }
        }

        private bool Has(string capability)
        {
            return m_capabilities.Contains(capability);
        }
    }
}
