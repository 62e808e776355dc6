/*
 * Sends X-ZVX-SERVER and reads the parenthesised key/value list of its untagged reply into
 * version, update, password-expiry and date properties. InitializeCommandState resets each
 * property to empty text or zero, so a field the reply omits, or a reply that never comes, leaves
 * that default in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// Vendor command X-ZVX-SERVER, answered in any state:
    /// * X-ZVX-SERVER (VERSION "10.4.0" PROTOCOL "100400" UPDATEVERSION "10.4.1" UPDATEURL "..."
    /// PASSEXPIRED 0 DATE "2026-12-13"). Missing fields stay empty (zero).
    /// </summary>
    public class CmdXZaltavexServer : ImapCommand
    {
        public string Version { get; private set; }

        public string ProtocolVersion { get; private set; }

        public string UpdateVersion { get; private set; }

        public string UpdateUrl { get; private set; }

        /// <summary>
        /// 1 when the user's password has expired.
        /// </summary>
        public int PassDisableAlias { get; private set; }

        public int ServerYear { get; private set; }

        public int ServerMonth { get; private set; }

        public int ServerDay { get; private set; }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            Version = ProtocolVersion = UpdateVersion = UpdateUrl = string.Empty;
            PassDisableAlias = ServerYear = ServerMonth = ServerDay = 0;
        }

        protected override string CommandText
        {
            get { return "X-ZVX-SERVER"; }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            List<object> fields = parts.Count > 1 ? parts[1] as List<object> : null;
            // The reply must begin with X-ZVX-SERVER in any case and carry a list as its second
            // part, or nothing is changed; an empty parse gives null for parts[0], and
            // string.Compare then reports a mismatch.
            if (string.Compare(parts[0] as string, "X-ZVX-SERVER", true) != 0 || fields == null)
            {
                return;
            }
            // AsText turns a literal into UTF-8 text; a missing key or NIL gives null, which is
            // stored as empty text.
            Version = ImapParser.AsText(ImapParser.Get(fields, "VERSION")) ?? string.Empty;
            ProtocolVersion = ImapParser.AsText(ImapParser.Get(fields, "PROTOCOL")) ?? string.Empty;
            UpdateVersion = ImapParser.AsText(ImapParser.Get(fields, "UPDATEVERSION")) ?? string.Empty;
            UpdateUrl = ImapParser.AsText(ImapParser.Get(fields, "UPDATEURL")) ?? string.Empty;
            int expired;
            // A missing or non-numeric PASSEXPIRED leaves expired at 0, because TryParse writes
            // zero when it fails.
            int.TryParse(ImapParser.AsText(ImapParser.Get(fields, "PASSEXPIRED")), out expired);
            PassDisableAlias = expired;
            DateTime date;
            // Only the exact four-digit-year, two-digit-month, two-digit-day form with hyphens is
            // accepted; any other form leaves year, month and day at 0.
            if (DateTime.TryParseExact(ImapParser.AsText(ImapParser.Get(fields, "DATE")), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                ServerYear = date.Year;
                ServerMonth = date.Month;
                ServerDay = date.Day;
            }
        }
    }
}
