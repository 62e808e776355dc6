/*
 * Tracks one folder's item synchronization from queueing to completion, and drives the progress
 * display and the end-of-sync bookkeeping. Callers set target markers through the write-only
 * properties, queue items with AddItem, move SyncState through its stages, then report each
 * finished item with ItemCompleted. The call that completes the last queued item runs
 * TaskCompleted. Per-type counters feed the progress caption. Failure codes gathered by SetFailure
 * decide whether the folder's markers are committed and saved or a failure notification is raised.
 * Unread fetched items are counted so that a new-mail notice can be shown at the end.
 */
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorCore.Core.Items.Enums;
using Zaltavex.OutlookConnectorCore.Notifications;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Item = Zaltavex.OutlookConnectorObjects.Objects.Item;

namespace Zaltavex.OutlookConnectorCore.Core.Items
{
    public class ItemSyncTask
    {
        /// <summary>
        /// Number of ItemCompleted calls for queued items. When it reaches the queued item count,
        /// the task is treated as finished.
        /// </summary>
        private int m_completedCount;
        /// <summary>
        /// Fetched items that were unseen and had not had Outlook rules run when they completed.
        /// TriggerNewMessageLocal uses this count to decide on the new-mail notice.
        /// </summary>
        private int m_totalUnreadItemsProcessed;

        private Database m_database;

        /// <summary>
        /// Target values supplied by the caller through the write-only setters. TaskCompleted
        /// writes them to the folder, and only when no failure was recorded.
        /// </summary>
        private long m_targetModSeq;
        private long m_targetUIDValidity;
        private long m_targetLastEvnId;
        private DateTime m_targetLastSyncTime;

        private IProgress m_progress;
        private Folder m_folder;

        /// <summary>
        /// Outlook's unread count for the folder, read once in the constructor.
        /// </summary>
        private int m_originalUnreadCount;

        private SyncStatus m_syncStatus;
        private ThreadSafeList<ItemSyncTaskFailureCode> m_failures;
        /// <summary>
        /// Every queued item with its operation type. Its Count is the total that m_completedCount
        /// is compared against.
        /// </summary>
        private ThreadSafeCollection<Item, SyncOperationType> m_itemTasks; // item / type
        /// <summary>
        /// Holds only the Fetch entries. TriggerNewMessageLocal uses it to choose between a
        /// single-message preview and a count notice.
        /// </summary>
        private ThreadSafeCollection<Item, SyncOperationType> m_itemFetchTasks; // item / type - for fetching only

        private ThreadSafeCollection<SyncOperationType, int> m_operationsCompleted; // type / count
        private ThreadSafeCollection<SyncOperationType, int> m_operationsTotal; // type / count
        /// <summary>
        /// Holds the total reported through SetRealOperationsTotal, which can exceed the queued
        /// count in m_operationsTotal. For Fetch, GetProgress adds a note with this number when it
        /// does.
        /// </summary>
        private ThreadSafeCollection<SyncOperationType, int> m_realOperationsTotal; // type / count

        private bool m_moreItems;
        private string m_anotherFolder;

        public int Count
        {
            get
            {
                return m_itemTasks.Count;
            }
        }

        public SyncStatus SyncState
        {
            get
            {
                return m_syncStatus;
            }
            // Each assignment refreshes the caption. Switching to AsyncRequests resets the bar to
            // continuous style, sized by the queued item count at that moment, so all items should
            // be added before that switch. Finished reports the completion text with the folder
            // path and sets the status to idle. Every step is skipped when no progress object was
            // given.
            set
            {
                m_syncStatus = value;
                if (m_progress != null) m_progress.SetCaption(GetProgress());
                if (m_syncStatus == SyncStatus.AsyncRequests)
                {
                    if (m_progress != null) m_progress.ChangeProgressBar(ProgressBarStyle.Continuous, m_itemTasks.Count);
                }
                if (m_syncStatus == SyncStatus.Finished && m_progress != null)
                {
                    m_progress.ReportProgress(string.Format(Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_COMPLETED", false), m_folder.DisplayPath));
                    m_progress.SetStatus(ProgressStatus.Idle);
                }
            }
        }

        public DateTime TargetLastSyncTime
        {
            set
            {
                m_targetLastSyncTime = value;
            }
        }

        public long TargetLastEvnId
        {
            set
            {
                m_targetLastEvnId = value;
            }
        }

        public long TargetUIDValidity
        {
            set
            {
                m_targetUIDValidity = value;
            }
        }

        public long TargetModSeq
        {
            set
            {
                m_targetModSeq = value;
            }
        }

        public string AnotherFolder
        {
            get
            {
                return m_anotherFolder;
            }
            set
            {
                m_anotherFolder = value;
            }
        }

        public bool MoreItems
        {
            get
            {
                return m_moreItems;
            }
            set
            {
                m_moreItems = value;
            }
        }

        public ItemSyncTask(Database database, IProgress progress, Folder folder)
        {

            m_database = database;
            m_progress = progress;
            m_folder = folder;

            // The state is set before the collections exist. This only works because the Initial
            // branch of GetProgress reads no counters. Setting AsyncRequests here would read
            // m_itemTasks and the counters while they are still null.
            SyncState = SyncStatus.Initial;

            m_operationsCompleted = new ThreadSafeCollection<SyncOperationType, int>();
            m_operationsTotal = new ThreadSafeCollection<SyncOperationType, int>();
            m_realOperationsTotal = new ThreadSafeCollection<SyncOperationType, int>();

            // Seeds a zero for every enum value, so the increments and reads in AddItem,
            // GetProgress and ItemImapOperationCompleted always find a key.
            foreach (SyncOperationType type in Enum.GetValues(typeof(SyncOperationType)))
            {
                m_operationsCompleted.Add(type, 0);
                m_operationsTotal.Add(type, 0);
                m_realOperationsTotal.Add(type, 0);
            }
            m_failures = new ThreadSafeList<ItemSyncTaskFailureCode>();
            m_itemTasks = new ThreadSafeCollection<Item, SyncOperationType>();
            m_itemFetchTasks = new ThreadSafeCollection<Item, SyncOperationType>();
            // Needs m_folder to be assigned above, because the lookup goes by the folder's Outlook
            // id.
            m_originalUnreadCount = GetUnreadCount();
            m_moreItems = false;
            m_anotherFolder = "";
        }

        public void SetFailure(ItemSyncTaskFailureCode code)
        {
            m_failures.Add(code);
        }

        /// <summary>
        /// Counts the operation before queuing it. Fetch items are also recorded in the fetch-only
        /// list. The result is always true.
        /// </summary>
        public bool AddItem(Item item, SyncOperationType syncType)
        {
            m_operationsTotal[syncType]++;
            m_itemTasks.Add(item, syncType);
            if (syncType == SyncOperationType.Fetch)
            {
                m_itemFetchTasks.Add(item, syncType);
            }
            return true;
        }

        public void SetRealOperationsTotal(int realOperationsTotal, SyncOperationType syncType)
        {
            m_realOperationsTotal[syncType] = realOperationsTotal;
        }

        /// <summary>
        /// Builds the caption for the current state from localized texts. Any state without a case,
        /// such as Finished, yields an empty string.
        /// </summary>
        public string GetProgress()
        {
            string result = string.Empty;
            switch (SyncState)
            {
                case SyncStatus.Initial:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_INITIAL", false);
                    break;
                case SyncStatus.RemoteChanges:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES", false);
                    break;
                case SyncStatus.LocalChanges:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES", false);
                    break;
                case SyncStatus.RemoteFlagChanges:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_LOCAL_APPLYING_FLAG_CHANGES", false);
                    break;
                case SyncStatus.LocalFlagChanges:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_REMOTE_APPLYING_FLAG_CHANGES", false);
                    break;
                case SyncStatus.RemoteDelete:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_LOCAL_APPLYING_DELETE", false);
                    break;
                case SyncStatus.LocalDelete:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_REMOTE_APPLYING_DELETE", false);
                    break;
                case SyncStatus.LocalMove:
                    result = Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_REMOTE_APPLYING_MOVE", false);
                    break;
                case SyncStatus.AsyncRequests:
                    string sMoreItemsText = "";
                    // Adds the extra note only when fewer fetches were queued than were reported.
                    // For example, 500 queued of 1200 reported formats the note with 1200.
                    if (m_operationsTotal[SyncOperationType.Fetch] < m_realOperationsTotal[SyncOperationType.Fetch])
                    {
                        sMoreItemsText = String.Format(Setup.Core.Localizer.Instance.GetText("SYNC_STATUS_DOWNLOAD_MORE", false), m_realOperationsTotal[SyncOperationType.Fetch]);
                    }

                    // Placeholders 0 to 6 take, in order: fetches done and queued, appends done
                    // and queued, all items completed and queued, and the optional note.
                    result = String.Format(Setup.Core.Localizer.Instance.GetText("SYNC_STATUS DOWNLOAD", false),
                        m_operationsCompleted[SyncOperationType.Fetch], m_operationsTotal[SyncOperationType.Fetch],
                        m_operationsCompleted[SyncOperationType.Append], m_operationsTotal[SyncOperationType.Append],
                        m_completedCount, m_itemTasks.Count, sMoreItemsText);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns false and counts nothing for an item that was never queued. A repeated call for
        /// the same item counts again, so each item should be reported once. For example, with 3
        /// queued items the third call sets last and runs TaskCompleted on that item's parent
        /// folder.
        /// </summary>
        public bool ItemCompleted(Item item, out bool last)
        {
            bool success = false;
            last = false;
            if (m_itemTasks.ContainsKey(item))
            {
                success = true;
                m_completedCount++;
                // Only unseen fetched items that Outlook rules have not yet handled count toward
                // the new-mail notice.
                if (m_itemTasks[item] == SyncOperationType.Fetch && !item.IsSeen && !item.IsOutllokRulesExecuted)
                {
                    m_totalUnreadItemsProcessed++;
                }
                if (m_progress != null)
                {
                    m_progress.SetCaption(GetProgress());
                    m_progress.UpdateProgressBar(1);
                }

                if (m_completedCount == m_itemTasks.Count)
                {
                    last = true;
                    TaskCompleted(item.ParentFolder);
                }
            }
            return success;
        }

        /// <summary>
        /// Counts a finished IMAP operation under the item's queued type. This counter is kept
        /// separately from m_completedCount.
        /// </summary>
        public bool ItemImapOperationCompleted(Item item)
        {
            bool success = false;
            SyncOperationType syncType = SyncOperationType.Append;
            if (m_itemTasks.TryGetValue(item, out syncType))
            {
                m_operationsCompleted[syncType]++;
                // Refreshes the caption only on every 20th operation of a type, for example at 20
                // and 40, which keeps progress updates sparse.
                if ((m_operationsCompleted[syncType]%20) == 0 && m_progress != null)
                {
                    m_progress.SetCaption(GetProgress());
                }
            }
            return success;
        }

        /// <summary>
        /// With no failures, it commits the target markers to the folder, marks the task finished
        /// and clears folder events up to the target event id. It then shows the new-mail notice,
        /// logs success and returns whether saving the folder worked. Otherwise the folder's
        /// markers are left unchanged, and false is returned after a failure notification.
        /// </summary>
        public bool TaskCompleted(Folder folder)
        {
            if (m_failures.Count == 0)
            {
                folder.HighestModSeq = m_targetModSeq;
                folder.LastSyncTime = m_targetLastSyncTime;
                folder.UidValidity = m_targetUIDValidity;
                SyncState = SyncStatus.Finished;
                m_database.ClearFolderEvents(folder, m_targetLastEvnId);
                TriggerNewMessageLocal();
                NotificationCenter.Instance.AddNotificationLog(new NotificationLog(string.Format("Item synchronization of {0} succeeded", folder.DisplayName), null, NotificationLog.NotificationTypes.Info));
                return m_database.UpdateFolder(folder);
            }
            SyncState = SyncStatus.Finished;

            Logger.Instance.WriteLog(string.Format("Itemsync of {0} failed", folder.DisplayName));
            List<string> failures = null;
            // Each failure is logged, but the notification lists only the first ten. The eleventh
            // is replaced by a fixed localized text, and later ones are dropped. For example, 15
            // failures give 15 log lines and 11 list entries.
            if (m_failures.Count > 0)
            {
                int counter = 0;
                failures = new List<string>();
                foreach (ItemSyncTaskFailureCode fails in m_failures.ToArray())
                {
                    string failure = TranslateFailureCode(fails);
                    Logger.Instance.WriteLog(string.Format("Failure: {0}", failure));
                    if (counter < 10) {
                        failures.Add(failure);
                    } else if (counter == 10) { failures.Add(Setup.Core.Localizer.Instance.GetText("NOTIFICATION_GAL_EXPECTED", false)); }
                    counter++;
                }
            }
            NotificationCenter.Instance.AddNotificationLog(new NotificationLog(string.Format("Item synchronization of {0} failed", folder.DisplayName), failures, NotificationLog.NotificationTypes.Error));
            return false;
        }

        /// <summary>
        /// Returns 0 when the Outlook folder is not found. The COM object is released once the
        /// count has been read.
        /// </summary>
        private int GetUnreadCount()
        {
            int result = 0;
            var folder = FolderManagerOOM.GetFolderFromID(m_folder.OutlookId);
            if (folder != null)
            {
                result = folder.UnReadItemCount;
                if (System.Runtime.InteropServices.Marshal.IsComObject(folder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
            }
            return result;
        }

        private void TriggerNewMessage()
        {
            int unreadItems;
            if ((unreadItems = GetUnreadCount()) > m_originalUnreadCount)
            {
                ServiceProvider.Instance.GuiProvider.NewMessage(m_folder.DisplayName, unreadItems - m_originalUnreadCount, "", "");
            }
        }

        /// <summary>
        /// Does nothing when no unread items were fetched or the folder is the Sent folder. A
        /// single fetch task gets a preview of its subject and body. Several fetch tasks get one
        /// notice with the folder name and the unread count; for example, 5 fetched with 3 unread
        /// passes 3.
        /// </summary>
        private void TriggerNewMessageLocal()
        {

            if (m_totalUnreadItemsProcessed > 0 && m_folder.DefaultFolderType != DefaultFolderType.Sent)
            {
                if (m_itemFetchTasks.Count == 1)
                {

                    ZaltaVex.Item item = ZaltaVex.Session.GetItemByEntryID(m_itemFetchTasks.First().EntryID);
                    if (item != null && item.EntryID != null)
                    {
                        string body = "";
                        if (!String.IsNullOrEmpty(item.Body))
                        {
                            // Bodies over 40 characters are cut to their first 39. Carriage
                            // returns and tabs are removed and line feeds become spaces, so the
                            // body part has no line breaks.
                            body = item.Body.Length > 40 ? item.Body.Substring(0, 39) : item.Body;
                            body = body.Replace("\r", "").Replace("\t", "").Replace("\n", " ");
                            body = body.Trim();
                        }

                        string sPreview = item.Subject + "\n" + body;

                        var oItemGuid = item.Property.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F");
                        string sItemGuid = (oItemGuid != null) ? oItemGuid.ToString() : null;

                        ServiceProvider.Instance.GuiProvider.NewMessage(sPreview, 1, item.EntryID, sItemGuid);
                    }
                    // Releases the Outlook item even when it had no entry id and no notice was
                    // sent.
                    if (item != null) item.Release();
                    item = null;
                }
                else if (m_itemFetchTasks.Count > 1) ServiceProvider.Instance.GuiProvider.NewMessage(m_folder.DisplayName, m_totalUnreadItemsProcessed, "", "");
            }
        }

        /// <summary>
        /// Maps a failure code to its localized message. A code without a case gives an empty
        /// string.
        /// </summary>
        private string TranslateFailureCode(ItemSyncTaskFailureCode code)
        {
            string result = string.Empty;
            switch (code)
            {
                case ItemSyncTaskFailureCode.GetLocalChangesList:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_LOCAL_CHANGES_LIST_FAILED", false); // Getting from client failed;
                    break;
                case ItemSyncTaskFailureCode.GetRemoteChangesList:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_REMOTE_CHANGES_LIST_FAILED", false); // Getting from server failed;
                    break;
                case ItemSyncTaskFailureCode.UserSkipped:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_USER_SKIPPED", false); // User skipped sync
                    break;
                case ItemSyncTaskFailureCode.LocalDeleteItems:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_COULDNOT_DELETE", false); // Failed on local deleter
                    break;
                case ItemSyncTaskFailureCode.RemoteFlagsChange:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_COULDNOT_CHANGEFLAG_REMOTE", false); // Failed on remote flag change items
                    break;
                case ItemSyncTaskFailureCode.RemoteDeleteItems:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_COULDNOT_DELETE_REMOTE", false); // Failed on remote deleter
                    break;
                case ItemSyncTaskFailureCode.ItemAppendFailed:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_APPEND_FAILED", false); // Failed appending item
                    break;
                case ItemSyncTaskFailureCode.ItemAppendUpdateFailed:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_APPEND_UPDATE_FAILED", false); // Failed updating sappended item
                    break;
                case ItemSyncTaskFailureCode.ItemDownloadFailed:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_DOWNLOAD_FAILED", false); // Failed downloading item
                    break;
                case ItemSyncTaskFailureCode.AddingItemToOutlookFailed:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_ADD_TO_OUTLOOK_FAILED", false); // Failed adding item
                    break;
                case ItemSyncTaskFailureCode.MessageTooLarge:
                    result = Setup.Core.Localizer.Instance.GetText("SYNCTASK_FAILURE_MESSAGE_TOO_LARGE", false); // Message is too big
                    break;
            }
            return result;
        }
    }
}
