using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.RequestResults;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// The folder listing: UID FETCH of UID, flags, size, date and mod-sequence of the UIDs
    /// (RFC 3501 6.4.8). With a mod-sequence only what changed since it is listed, and the UIDs
    /// expunged since then come back as VANISHED (RFC 7162 3.1.4, 3.2.6). A server with
    /// OBJECTID is asked for each item's EMAILID (RFC 8474), its IWId. An item no bigger
    /// than fullDownload is marked for full download.
    /// </summary>
    public class CmdFetchFast : ImapCommand
    {
        private readonly long m_modSeq;
        private readonly long m_fullDownload;
        private readonly IProgress m_progress;
        private readonly string m_progressPattern;

        /// <summary>
        /// UID set to list; a set ending in ":" runs to the last message. An empty set (no
        /// calendar entry since the window start) lists nothing.
        /// </summary>
        public string UIDs { get; set; }

        public FetchFastResult FetchResult { get; private set; }

        public CmdFetchFast(Folder folder, long modSeq, long fullDownload, IProgress progress, string progressPattern)
        {
            ParentFolder = folder;
            FolderDependent = true;
            m_modSeq = modSeq;
            m_fullDownload = fullDownload;
            m_progress = progress;
            m_progressPattern = progressPattern;
            UIDs = "1:*";
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            FetchResult = new FetchFastResult();
        }

        protected override string CommandText
        {
            get
            {
                if (string.IsNullOrEmpty(UIDs))
                {
                    return "NOOP";
                }
                string text = string.Format("UID FETCH {0} ({1}{2})", UIDs.EndsWith(":") ? UIDs + "*" : UIDs, FetchAttributes.FastItems,
                    ConnectorSettings.Instance.CanDoObjectId ? " EMAILID" : string.Empty);
                if (m_modSeq > 0)
                {
                    text += string.Format(" (CHANGEDSINCE {0} VANISHED)", m_modSeq);
                }
                return text;
            }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            if (response.StartsWith("VANISHED"))
            {
                string[] parts = response.Split(' ');
                FetchResult.Vanished = FetchResult.Vanished.Length == 0 ? parts[parts.Length - 1] : FetchResult.Vanished + "," + parts[parts.Length - 1];
                return;
            }
            List<object> attributes = FetchAttributes.Parse(response, literals);
            if (attributes != null)
            {
                Item item = new Item(ParentFolder);
                FetchAttributes.Apply(item, attributes);
                item.IsFullDownload = item.ExpectedSize <= m_fullDownload;
                FetchResult.Items.Add(item);
                if (item.ModSeq > FetchResult.ModSeq)
                {
                    FetchResult.ModSeq = item.ModSeq;
                }
                if (m_progress != null && FetchResult.Items.Count % 100 == 0)
                {
                    m_progress.ReportProgress(string.Format("{0} {1}", m_progressPattern, FetchResult.Items.Count));
                }
            }
        }
    }
}
