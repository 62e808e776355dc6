/*
 * Searches the selected folder for messages on or after a cutoff date and turns the untagged
 * SEARCH reply into a comma-separated UID list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// UID SEARCH SINCE (RFC 3501 6.4.4) for calendars kept to the last EventsSyncForNDays days.
    /// UIDsResult is the found UIDs as a comma-separated set, empty when none.
    /// </summary>
    public class CmdSearchSince : ImapCommand
    {
        public string UIDsResult { get; private set; }

        public CmdSearchSince(Folder folder)
        {
            ParentFolder = folder;
            FolderDependent = true;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            UIDsResult = string.Empty;
        }

        protected override string CommandText
        {
            get
            {
                // The cutoff is recomputed at each read from the local date; invariant culture
                // keeps the month abbreviation in English, as the IMAP date format requires.
                DateTime since = DateTime.Today.AddDays(-ConnectorSettings.Instance.EventsSyncForNDays);
                return "UID SEARCH SINCE " + since.ToString("d-MMM-yyyy", CultureInfo.InvariantCulture);
            }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            if (response.StartsWith("SEARCH", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(6) drops the word SEARCH: "SEARCH 4 9 12" becomes "4,9,12", and a bare
                // "SEARCH" leaves an empty string.
                UIDsResult = string.Join(",", response.Substring(6).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }
}
