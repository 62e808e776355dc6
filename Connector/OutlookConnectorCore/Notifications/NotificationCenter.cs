using System.Collections.Generic;
using Zaltavex.OutlookConnectorCore.Core;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Interfaces.Notifications;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.GarviTra.Other;

namespace Zaltavex.OutlookConnectorCore.Notifications
{
    /// <summary>
    /// Keeps the notification log and the ignore lists, and shows them on the display the
    /// add-in's UI hands in. Entries logged before the display is set are shown when it is.
    /// </summary>
    public class NotificationCenter : INotificationCenter
    {
        private static readonly NotificationCenter s_instance = new NotificationCenter();

        private readonly List<NotificationLog> m_log = new List<NotificationLog>();
        private readonly object m_locker = new object();
        private INotificationCenterDisplay m_display;
        private SyncerCore m_syncer;

        private NotificationCenter()
        {
        }

        public static NotificationCenter Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Joins the display to the syncer: shows the log so far and every folder's ignore list,
        /// and turns the display's clear clicks into ClearIgnoreList requests.
        /// </summary>
        public void Initialize(SyncerCore syncer, INotificationCenterDisplay display)
        {
            lock (m_locker)
            {
                m_syncer = syncer;
                m_display = display;
                m_display.ClearIgnoreListClicked += OnClearIgnoreListClicked;
                foreach (NotificationLog notification in m_log)
                {
                    m_display.AddNotificationLog(notification);
                }
                Database database = m_syncer.GetDatabase();
                if (database != null)
                {
                    foreach (KeyValuePair<string, Tuple<Folder, int>> content in database.GetIgnoreListContent())
                    {
                        m_display.AddIgnoreListContent(CreateContent(content.Key, content.Value));
                    }
                }
            }
        }

        public void AddNotificationLog(NotificationLog notification)
        {
            lock (m_locker)
            {
                m_log.Add(notification);
                if (m_display != null)
                {
                    m_display.AddNotificationLog(notification);
                }
            }
        }

        /// <summary>
        /// An item of the folder was put on the ignore list: the display gets the folder's new
        /// count.
        /// </summary>
        public void ItemIgnored(Folder folderEntryId)
        {
            lock (m_locker)
            {
                Database database = m_syncer != null ? m_syncer.GetDatabase() : null;
                if (m_display != null && database != null && folderEntryId != null)
                {
                    Tuple<Folder, int> content = database.GetIgnoreListContent(folderEntryId.OutlookId);
                    if (content != null)
                    {
                        m_display.ItemIgnored(CreateContent(folderEntryId.OutlookId, content));
                    }
                }
            }
        }

        public void IgnoreListDeleted(string folderEntryId)
        {
            lock (m_locker)
            {
                if (m_display != null)
                {
                    m_display.IgnoreListDeleted(folderEntryId);
                }
            }
        }

        private static FolderIgnoreListContent CreateContent(string folderEntryId, Tuple<Folder, int> content)
        {
            string name = content.Item1 != null ? content.Item1.DisplayPath : folderEntryId;
            return new FolderIgnoreListContent(folderEntryId, name, content.Item2);
        }

        private void OnClearIgnoreListClicked(object sender, ClearIgnoreListEventArgs args)
        {
            Folder folder = m_syncer.GetFolderFromEntryId(args.FolderEntryId);
            if (folder != null)
            {
                m_syncer.EnqueueRequest(new ClearIgnoreList(folder));
            }
        }
    }
}
