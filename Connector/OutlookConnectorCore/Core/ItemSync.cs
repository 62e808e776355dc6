/*
 * Synchronizes the items of one mail or groupware folder in both directions between Outlook, the
 * connector database and the IMAP server. SyncItems(Folder, type) collects local changes with
 * GetLocalChangeslist and reverts those the folder's rights forbid. It then collects remote
 * changes with GetRemoteChangesList and resolves overlaps by the ServerWins setting. Moves,
 * deletes and flags are applied synchronously; downloads and appends are queued on the async
 * client. Each running folder keeps an ItemSyncTask in m_syncInProgress until FUNCTIONEXIT or,
 * when async requests were queued, until ItemDone gets its last item. The inbox and default
 * calendar are kept apart through a marker guarded by m_locker, and Stop makes the long steps bail
 * out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCommunication.RequestResults;
using Zaltavex.OutlookConnectorCommunication.Requests;
using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorCore.Core.FastDatabase;
using Zaltavex.OutlookConnectorCore.Core.Items;
using Zaltavex.OutlookConnectorCore.Core.Items.Enums;
using Zaltavex.OutlookConnectorCore.Notifications;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorStorage.Settings;
using Setup.Core;
using Folder = Zaltavex.OutlookConnectorObjects.Objects.Folder;
using Item = Zaltavex.OutlookConnectorObjects.Objects.Item;

namespace Zaltavex.OutlookConnectorCore.Core
{
    using Zaltavex.GarviTra.Other;

    /// <summary>
    /// Holds the state that outlives a single SyncItems call: the per-folder tasks, the
    /// exclusive-folder marker, the download-threshold snapshot and the cached fetch results keyed
    /// by folder path. The async request handlers and ItemCompleted/ItemFailed work on these same
    /// fields to finish what a SyncItems call started and then left to the async IMAP client.
    /// </summary>
    public class ItemSync : IModule
    {
        /// <summary>
        /// NormalSync lets GetLocalChangeslist work from recorded folder events and lets
        /// GetRemoteChangesList fetch only above the last mod-sequence. FullSync forces the
        /// complete Outlook-versus-database comparison and a fetch from mod-sequence 0. SyncItems
        /// upgrades NormalSync to FullSync by itself when a slow sync is planned, when a shared
        /// calendar needs a resync, or when local changes had to be reverted.
        /// </summary>
        public enum SynchronizationType
        {
            NormalSync,
            FullSync
        }
        public enum SynchronizationSubtype
        {
            Events,
            LastModification
        }
        /// <summary>
        /// Sleep length used by DelayExecution; with a value of zero, Thread.Sleep only gives up
        /// the rest of the current time slice.
        /// </summary>
        private const int c_delayTime = 0;

        /// <summary>
        /// Guards every check-and-set of m_mutuallyExclusiveSyncInProgress, so the test at the
        /// start of SyncItems and the resets at FUNCTIONEXIT and in ItemDone cannot interleave.
        /// </summary>
        private readonly object m_locker = new object();

        /// <summary>
        /// Used for the revert prompt, for the read-only message box in HandleItemCopyOOM, and to
        /// build m_syncInProgress in the constructor.
        /// </summary>
        private ILoader m_loader;
        /// <summary>
        /// Connector database: the source of known items, folder events, ignored and excluded
        /// items, and the target of all local bookkeeping updates made during a sync.
        /// </summary>
        private Database m_database;
        /// <summary>
        /// Taken from the RootObjectsManagerOOM singleton in the constructor; GetLocalChangeslist
        /// uses it to find the Outlook folder that matches a database folder.
        /// </summary>
        private FolderManagerOOM m_folderManagerOOM;

        /// <summary>
        /// Receives follow-up work: an ItemSynchronization for the same folder or for the waiting
        /// exclusive folder, a FolderSynchronization after a delete that may be a move to an
        /// unsynced folder, and the last item sync time.
        /// </summary>
        private SyncerCore m_syncerCore;
        /// <summary>
        /// Client for requests whose results arrive later through the OnAsync handlers: GetItems
        /// for downloads, AddItems for appends and updates, GetPriorityItems for single-item
        /// downloads.
        /// </summary>
        private ImapClient m_asyncIMAPClient;
        /// <summary>
        /// Client for calls that SyncItems waits on: quota, folder select with status, UID lists,
        /// fetch-fast, copy in and out, deletes, flag updates and tag colors.
        /// </summary>
        private ImapClient m_syncIMAPClient;
        /// <summary>
        /// Queue of OutlookControllerAction objects keyed by Outlook folder id; AddItemsToOutlook
        /// puts finished downloads and appends here, using the priority lane for single-item syncs.
        /// </summary>
        private FolderBasedQueue<IRequest> m_outlookRequestQueue;
        /// <summary>
        /// One ItemSyncTask per Outlook folder id while that folder is syncing. An entry makes a
        /// second SyncItems for the same folder return at once, and it is removed either at
        /// FUNCTIONEXIT or by ItemDone once the queued async work reports complete.
        /// </summary>
        private SyncInProgress m_syncInProgress;
        /// <summary>
        /// Entry ids currently being downloaded through SyncItem; ItemDone reports each finished or
        /// failed item to it by entry id.
        /// </summary>
        private PropertySyncTask m_propertySyncTask;

        /// <summary>
        /// Performs the Outlook-side item work: reading and writing properties, flags and
        /// checksums, deleting, moving and reading items into connector Item objects.
        /// </summary>
        private ItemManager m_itemManager;
        /// <summary>
        /// Message size limit captured by RememberDownloadThresholds at the start of every folder
        /// sync, so ShouldDoFullDownload applies one value for the whole run even if the setting
        /// changes meanwhile.
        /// </summary>
        private int m_currentMessageSyncThreshold;
        /// <summary>
        /// Download mode (Full, Custom or Headers) captured together with the size limit; read by
        /// ShouldDoFullDownload and GetKOUKLimit.
        /// </summary>
        private ConnectorSettings.ThresholdSettings m_currentDownloadThresholdSettings;

        /// <summary>
        /// Outlook id of the inbox or default calendar whose sync is running, or empty when none
        /// is. SyncItems sets it and FUNCTIONEXIT and ItemDone reset it, each under m_locker.
        /// </summary>
        private volatile string m_mutuallyExclusiveSyncInProgress;

        /// <summary>
        /// Fetch-fast results, keyed by folder FullPath, from a round whose changes were trimmed by
        /// the window size. GetRemoteChangesList stores them with the server mod-sequence, merges
        /// them into the next NormalSync fetch, and removes them once a round fits the window.
        /// </summary>
        private Dictionary<string, FetchFastResult> m_fetchFastHash;

        /// <summary>
        /// Derives an integer from the priority sync interval in minutes; an interval of 20 or more
        /// leaves the value at 1.
        /// </summary>
        private int SyncRoundThreshold
        {
            get { 
                var retVal = 1; // 1 (every round), 5, 50 (every 50th round)
                var syncPriotiryInterval = ConnectorSettings.Instance.SynchronizePrioritySyncInterval; // in minutes
                // High value = lower priority
                if (syncPriotiryInterval < 20)
                {
                    // The cast truncates 20 / log10(100 × interval). Interval 1 gives 20 / 2 = 10,
                    // interval 10 gives 20 / 3 ≈ 6.67 → 6, interval 19 gives 20 / 3.28 ≈ 6.1 → 6.
                    retVal = (int)(20d/Math.Log10(100*syncPriotiryInterval));
                } 
                return retVal;
            }
        }

        /// <summary>
        /// Stores the collaborators and builds the SyncInProgress and PropertySyncTask owned by
        /// this instance. RootObjectsManagerOOM must already be set up, because its
        /// FolderManagerOOM is read here and kept for the instance's lifetime.
        /// </summary>
        public ItemSync(SyncerCore syncerCore, ILoader loader, Database database,
            ImapClient syncClient, ImapClient asyncClient, 
            FolderBasedQueue<IRequest> outlookRequestQueue, ItemManager itemManager)
        {
            m_syncerCore = syncerCore;
            m_loader = loader;
            m_database = database;
            m_asyncIMAPClient = asyncClient;
            m_syncIMAPClient = syncClient;
            m_outlookRequestQueue = outlookRequestQueue;

            m_syncInProgress = new SyncInProgress(m_loader);
            m_propertySyncTask = new PropertySyncTask(database);
            m_itemManager = itemManager;

            // Starts empty; entries appear only after a GetRemoteChangesList round had to trim its
            // changes.
            m_fetchFastHash = new Dictionary<string, FetchFastResult>();
            m_folderManagerOOM = RootObjectsManagerOOM.Instance.FolderManagerOOM;
        }

        /// <summary>
        /// Reports a failed item of an async request; ItemDone updates the property sync list and
        /// the folder's task and may end the folder sync.
        /// </summary>
        public bool ItemFailed(Item item, ItemSyncTaskFailureCode reason)
        {
            return ItemDone(item, false, reason);
        }

        /// <summary>
        /// Reports a successfully finished item. The result is what the folder's ItemSyncTask
        /// returns for it, or false when no sync of the item's parent folder is running.
        /// </summary>
        public bool ItemCompleted(Item item)
        {
            return ItemDone(item, true, ItemSyncTaskFailureCode.NoError);
        }

        /// <summary>
        /// Called by AddItemsToOutlook for every downloaded or appended item; it only forwards to
        /// the running task of the item's parent folder and does nothing when that folder is not
        /// syncing.
        /// </summary>
        public void ItemImapOperationCompleted(Item item)
        {
            ItemSyncTask task = null; 
            var folder = item.ParentFolder.OutlookId;
            if (m_syncInProgress.TryGetValue(folder, out task))
            {
                task.ItemImapOperationCompleted(item);
            }
        }

        /// <summary>
        /// Downloads one item fully on demand, outside the regular folder sync. It returns early
        /// when the item is already being fetched, is unknown to the database or ignored, or,
        /// unless force is set, is fully downloaded both in the database and in Outlook. Otherwise
        /// it queues a GetPriorityItems request whose results go to the front of the Outlook queue.
        /// </summary>
        public void SyncItem(string entryID, bool force)
        {
            Logger.Instance.WriteLog(string.Format("Propertysync:{0}, force={1}", entryID, force));
            // An entry id already in the property task list means a download for it is in flight;
            // queuing it again would fetch the same item twice.
            if (m_propertySyncTask.BeingSynced(entryID))
            {
                Logger.Instance.WriteLog("Propertysync: already running - finishing");
                return; // do not queue this item for synchronization, 
                // because it is in the properytask list, which
                // the syncitemtask is going to use
                // iterating when exists
            }
            // Looks the entry id up across all folders, so the item's parent folder comes from the
            // database record, not from Outlook.
            Item localItem = m_database.GetItemGlobal(entryID);
            if (localItem == null)
            {
                Logger.Instance.WriteLog("Propertysync: item not in our DB - finishing");
                return; // we could not find this item in our DB
            }
            // Ignored items are looked up by parent folder and UID; the same list removes ignored
            // UIDs from the remote change buffers in GetRemoteChangesList.
            if (m_database.ItemIsIgnored(localItem.ParentFolder.OutlookId, localItem.Uid))
            {
                Logger.Instance.WriteLog(string.Format("Item {0} is ignored", localItem.Uid));
                return; // item blacklisted
            }

            // The database flag alone is not enough to skip: the Outlook item's own
            // fullyDownloaded property must agree before the request is dropped.
            if (localItem.FullyDownloaded && !force)
            {
                Logger.Instance.WriteLog("Propertysync: DB says that this item is already fully downloaded");
                using (OutlookItem oItem = new OutlookItem(entryID))
                {
                    if (oItem == null)
                    {
                        Logger.Instance.WriteLog("Propertysync: Item could not be found in OL");
                        return;
                    }
                    bool isFullyDownloaded;
                    // A missing property, which makes GetBoolPropOOM return false, counts the same
                    // as a false value, so such an item is downloaded again.
                    if (!m_itemManager.GetBoolPropOOM(oItem, "fullyDownloaded", out isFullyDownloaded) || isFullyDownloaded == false)
                    {
                        Logger.Instance.WriteLog("Propertysync: But OL says this item was not fully downloaded");
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Propertysync: and OL says the same");
                        return; // the specified item is already fully downloaded, what else do we want?
                    }
                }
            }
            // Registered before the request is queued, so a repeated call for the same entry id
            // returns at the BeingSynced check; ItemDone later reports completion or failure for
            // this entry id.
            m_propertySyncTask.AddItem(entryID);
            localItem.RequestPropertyDownload();
            
            // The request's items pass through OnAsyncPriorityRequestItemCompleted, which enqueues
            // them to Outlook with priority; OnAsyncRequestCompleted disposes the request when it
            // ends.
            GetPriorityItems getPriorityItems = new GetPriorityItems(localItem);
            getPriorityItems.ItemCompleted += OnAsyncPriorityRequestItemCompleted;
            getPriorityItems.RequestCompleted += OnAsyncRequestCompleted;
            m_asyncIMAPClient.AddRequest(getPriorityItems);
        }

        /// <summary>
        /// Syncs the auto-sync folders with SynchronizeItemsKind.Everything.
        /// </summary>
        public void SyncItems()
        {
            SyncItems(SynchronizeItemsKind.Everything);
        }

        /// <summary>
        /// Selects which auto-sync folders SyncItems(kind) handles: all of them, only those with
        /// PrioritySync set, or only those without it.
        /// </summary>
        public enum SynchronizeItemsKind
        {
            StandardSync,
            PrioritySync,
            Everything
        }

        /// <summary>
        /// Gets the auto-sync folder list from the database, passing the entry id of the folder
        /// shown in the active Outlook window, and starts a NormalSync for each folder the kind
        /// selects. Each folder's run returns, either finished or handed over to async requests,
        /// before the next folder starts.
        /// </summary>
        public void SyncItems(SynchronizeItemsKind itemsKind)
        {
            // With no open explorer window or no current folder, the null-conditional chain yields
            // null and the id falls back to an empty string.
            var activeFolder = RootObjectsManagerOOM.Instance.Application.ActiveExplorer()?.CurrentFolder?.EntryID
            ?? "";
            List<Folder> folders = m_database.GetAutoSyncFolders(activeFolder);
            // A null list means the database could not deliver folders; it is logged as an error
            // and nothing is synced.
            if (folders != null)
            {
                foreach (var folder in folders)
                {
                    folder.IsAutomaticallySynchronized = true;
                    folder.PrioritySync = true;
                    if (folder.IsAutomaticallySynchronized ||
                        ConnectorSettings.Instance.SynchronizeGals && folder.IsGal)
                    {
                        // Every branch requests NormalSync; SyncItems(folder, type) may still turn
                        // it into a FullSync on its own.
                        switch (itemsKind)
                        {
                            case SynchronizeItemsKind.Everything:
                                SyncItems(folder, SynchronizationType.NormalSync);
                                break;
                            case SynchronizeItemsKind.StandardSync:
                                if (!folder.PrioritySync)
                                {
                                    SyncItems(folder, SynchronizationType.NormalSync);
                                }
                                break;
                            case SynchronizeItemsKind.PrioritySync:
                                if (folder.PrioritySync)
                                {
                                    SyncItems(folder, SynchronizationType.NormalSync);
                                }
                                break;
                        }
                    }
                }                                
            }
            else
            {
                Logger.Instance.WriteLog(LogLevel.Error, $"ERROR: Unable to get folders");               
            }
        }

        /// <summary>
        /// Single-folder overload that always starts with NormalSync.
        /// </summary>
        public void SyncItems(Folder folder)
        {
            SyncItems(folder, SynchronizationType.NormalSync);
        }

        /// <summary>
        /// Local->Remote->Local
        /// 1. Get lists of Local changes (remove some bad changes before -
        /// for example deleting of changing of item, which was removed
        /// remotelly in past sync cycle.)
        /// 2. If changes are permitted,
        /// for folder (old+new) u:min, u:max; and entry id for manual order
        /// ------Get list of remote changes (remove bad deletes - no changes on that items allowed)
        /// 3. Resolve conflicts using what is set in iw_config - client or server wins.
        /// 4. Sync locals changes to remote, and locals to the db
        /// 5. Return min,max uid for each folder and entry id - as last sync values.
        /// </summary>
        /// <param name="folder"></param>
        public void SyncItems(Folder folder, SynchronizationType type)
        {
            // Passed to GetRemoteChangesList as calendarResyncForced. It becomes true only when a
            // shared calendar resync is forced below, which makes every matching remote item of
            // that calendar be fetched again.
            var moreItems = false;
            // Stays null on every early return before the task is registered; FUNCTIONEXIT checks
            // it before touching the task.
            ItemSyncTask task = null;
            Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1}", folder.FullPath, folder.OutlookId));
            // Start of the whole run, used by the closing log line; funcStarted is reset before
            // each numbered step (#1 to #18) to log how long that step took.
            DateTime startSync = DateTime.Now;

            // Snapshots the download settings once per run, so every ShouldDoFullDownload decision
            // in this sync uses the same values.
            RememberDownloadThresholds();

            DateTime funcStarted;
            // Database batch helpers: items are collected with Add and written on Flush.
            // fastItemDelete serves the ServerWins conflict step and the remote delete step;
            // fastUpdateItemAfterMove serves the local move-out and move-in steps.
            var fastItemDelete = new FastItemDelete(m_database, 20);
            var fastUpdateItemAfterMove = new FastUpdateItemAfterMove(m_database, 20);
  
            funcStarted = DateTime.Now;
            // A groupware-only profile does not sync mail folders; the user gets a notification
            // and the method returns before any state is changed.
            if (ConnectorSettings.Instance.GroupwareOnly && !folder.IsGroupware)
            {
                NotificationCenter.Instance.AddNotificationLog(new NotificationLog(
                    Tools.SafeStringFormat(Localizer.Instance.GetText("NOTIFICATION_ITEM_SYNCHRONIZATION_SKIPPED"),
                    folder.Name), new List<string>
                    {
                        Localizer.Instance.GetText("NOTIFICATION_GROUPWARE_ONLY_PROFILE")
                    }, NotificationLog.NotificationTypes.Error));
                Logger.Instance.WriteLog("Synchronization of mail items is disabled");
                return;
            }

            // Only one run per folder: an existing entry means an earlier run is still working,
            // including one that is waiting for its async requests.
            bool found = m_syncInProgress.ContainsKey(folder.OutlookId);
            if (found)
            {
                Logger.Instance.WriteLog(string.Format("Previous sync of {0} is still running", folder.FullPath));
                return;
            }

            // The inbox and the default calendar exclude each other. If one is running, this
            // folder's id is written into the running task's AnotherFolder so it is enqueued when
            // that task ends; only one waiting folder is kept, and a later one overwrites it.
            if (folder.IsDefaultCalendar || folder.IsInbox)
            {
                lock (m_locker)
                {
                    if (!string.IsNullOrEmpty(m_mutuallyExclusiveSyncInProgress))
                    {
                        ItemSyncTask anouther;
                        // Example: the inbox is running when the calendar arrives. The inbox task
                        // gets the calendar's id and this call returns; FUNCTIONEXIT or ItemDone
                        // for the inbox then enqueues an ItemSynchronization for the calendar.
                        if (m_syncInProgress.TryGetValue(m_mutuallyExclusiveSyncInProgress, out anouther))
                        {
                            anouther.AnotherFolder = folder.OutlookId;
                        }

                        Logger.Instance.WriteLog("Mutually exclusive synchronization in progress");
                        return;
                    }
                    m_mutuallyExclusiveSyncInProgress = folder.OutlookId;
                }
            }

            // Folders flagged no-select cannot be opened on the server, so there is nothing to
            // fetch for them.
            if (folder.IsNoSelect)
            {
                Logger.Instance.WriteLog(string.Format("Folder {0} cannot be selected", folder.FullPath));
                return;
            }

            if (folder.IsOutbox)
            {
                Logger.Instance.WriteLog("Outbox is never synced, skipping item sync");
                return;
            }

            // Folders of another mailbox and public folders are skipped when the session has no
            // rights on them at all.
            if ((folder.ShareType == ShareType.Secondary || folder.ShareType == ShareType.Public))
            {
                if (folder.FolderSessionRights == SessionRights.iaclNone)
                {
                    Logger.Instance.WriteLog("Insufficient permissions to operate this folder");
                    return;
                }
            }

            // Stop was called; the later steps test IsAborting again after each costly phase and
            // leave through FUNCTIONEXIT.
            if (IsAborting)
            {
                Logger.Instance.WriteLog("Outlook is terminating, item sync is aborting");
                return;
            }

            Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #1 preflight checks took time {2}", folder.FullPath,
                folder.OutlookId, DateTime.Now - funcStarted));

            /// maybe there are planned slow sync tasks
            SynchronizationDriver.Instance.EstablishSyncPlan(folder);
            // Only NormalSync can be upgraded here. A planned slow sync turns it into FullSync,
            // and so does a shared calendar whose resync was requested or whose administer right
            // differs from the value stored at its last sync.
            if (type == SynchronizationType.NormalSync)
            {
                if (SynchronizationDriver.Instance.IsSlowSyncPlanned(folder))
                {
                    type = SynchronizationType.FullSync;
                }
                else if (folder.IsShared && folder.DefaultFolderType == DefaultFolderType.Event)
                {
                    // Stored administer flag from the last completed shared-calendar sync.
                    // Example: stored false while folder.CanAdministerFolder is now true, so
                    // forceResync is true, the run becomes FullSync and moreItems makes
                    // GetRemoteChangesList queue matching remote items as changed.
                    var lastKnownResolveStatus = m_database.CalendarResyncIsAdministered(folder.FolderId);
                    var forceResync = m_database.CalendarResyncIsRequested(folder.FolderId) || lastKnownResolveStatus != folder.CanAdministerFolder;
                    if (forceResync)
                    {
                        m_database.CalendarResyncIsRequested(folder.FolderId);
                        type = SynchronizationType.FullSync;
                        moreItems = true;
                    }
                }
            }

            funcStarted = DateTime.Now;

            /// We need to be connected to get quota information used by the mailbox
            if (folder.IsDefault && folder.DefaultFolderType == DefaultFolderType.Mail)
            {
                // Quota is read only for the default mail folder; a failure is logged and the sync
                // goes on without it.
                try
                {
                    m_syncIMAPClient.GetQuota();
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteLog(string.Format("Unable to obtain quota from the server {0}", ex.Message));
                }
            }

            Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #2 getting quota took time {2}", folder.FullPath,
                folder.OutlookId, DateTime.Now - funcStarted));

            Logger.Instance.WriteLog("Acquiring progress");

            // Stays null when progress display is turned off; every later use of progress checks
            // for null first.
            IProgress progress = null;
            if (!ConnectorSettings.Instance.DoNotShowProgress)
            {
                progress = ServiceProvider.Instance.GuiProvider.AddProgress();
            }

            Logger.Instance.WriteLog("Progress acquired");
            if (progress != null)
            {
                progress.ReportProgress(string.Format(Localizer.Instance.GetText("SYNC_STATUS_CAPTION") ,folder.DisplayPath));
            }

            // From here on every exit must pass FUNCTIONEXIT or end with queued async requests
            // that ItemDone finishes; otherwise the folder would stay registered and later runs
            // for it would return at the check above.
            m_syncInProgress.Add(folder.OutlookId,
                                    task = new ItemSyncTask(m_database, progress, folder));
            funcStarted = DateTime.Now;
            Logger.Instance.WriteLog(LogLevel.DebugPriority, "Clearing buffers");

            // Local change buffers keyed by Outlook entry id. Moved-out values pair the item with
            // its target folder, flag-changed values pair it with the new Outlook flags, copied-in
            // values hold the original item, and added values may be null when only the entry id
            // is known.
            var localDeletedHash = new Dictionary<string, Item>();
            var localMovedOutHash = new Dictionary<string, Tuple<Item, Folder>>();
            var localFlagChangedHash = new Dictionary<string, Tuple<Item, Item.Flags>>();
            var localContentChangedHash = new Dictionary<string, Item>();
            var localAddedHash = new Dictionary<string, Item>();
            var localMovedInHash = new Dictionary<string, Item>();
            var localCopiedInHash = new Dictionary<string, Item>();

            // Filled by GetLocalChangeslist: the newest Outlook modification time it saw and the
            // highest folder event id it read.
            DateTime maxModificationTime;
            long maxEventId;

            // SyncState records the phase the task is in; it is advanced before each stage below.
            task.SyncState = SyncStatus.LocalChanges;


            Logger.Instance.WriteLog("Getting list of local changes");

            // On failure the task is marked and control falls past the else branch straight to
            // FUNCTIONEXIT.
            if (!GetLocalChangeslist(folder, localDeletedHash, localMovedOutHash, localFlagChangedHash,
                localContentChangedHash, localAddedHash, localMovedInHash, localCopiedInHash,
                out maxModificationTime, out maxEventId, type, progress))
            {
                Logger.Instance.WriteLog("Getting list of local changes - failure");
                task.SetFailure(ItemSyncTaskFailureCode.GetLocalChangesList);
            }
            else
            {
                /// Remove before sending
                SynchronizedCleanup.Instance.Cleanup(folder, localDeletedHash, localMovedOutHash, localAddedHash, localMovedInHash, localCopiedInHash);

                // Each IsAborting test that only logs lets control reach FUNCTIONEXIT through the
                // untaken else branches of the nesting.
                if (IsAborting)
                {
                    Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                }
                else
                {
                    Logger.Instance.WriteLog(string.Format(
                        @"Getting list of local changes - end deleted={0}, movedout={1}, flagchanged={2}, contentchanged={3}, added={4}, movedin={5}, copiedin={6}",
                        localDeletedHash.Count, localMovedOutHash.Count, localFlagChangedHash.Count, localContentChangedHash.Count,
                        localAddedHash.Count, localMovedInHash.Count, localCopiedInHash.Count));

                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                        string.Format("Current buffer status: deleted={0}, movedout={1}, flagchanged={2}, contentchanged={3}, added={4}, movedin={5}, copiedin={6}",
                        localDeletedHash.Count, localMovedOutHash.Count, localFlagChangedHash.Count, localContentChangedHash.Count,
                        localAddedHash.Count, localMovedInHash.Count, localCopiedInHash.Count));

                    // Kept on the task so the values are at hand when the task completes.
                    task.TargetLastSyncTime = maxModificationTime;
                    task.TargetLastEvnId = maxEventId;

                    Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #3 getting local changes took time {2}", folder.FullPath,
                        folder.OutlookId, DateTime.Now - funcStarted));

                    funcStarted = DateTime.Now;
                    // Counts the local changes the folder's rights will undo, for the prompt.
                    // Example: no change right, 3 flag changes and 2 content changes of which 1
                    // was not created by the user gives 3 + 1 = 4.
                    var removeItems = 0;
                    if (!folder.CanChangeItem)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Current user has no permissions to change items in folder {0}", folder.FullPath));
                        removeItems = removeItems + localFlagChangedHash.Count;
                        foreach (var pair in localContentChangedHash)
                        {
                            if (!pair.Value.UserIsCreator) removeItems++;
                        }
                    }
                    if (!folder.CanAddItem)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Current user has no permissions to add items in folder {0}", folder.FullPath));
                        removeItems = removeItems + localAddedHash.Count + localCopiedInHash.Count + localMovedInHash.Count;
                    }
                    if (!folder.CanDeleteItem)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Current user has no permissions to delete items in folder {0}", folder.FullPath));
                        foreach (var pair in localDeletedHash)
                        {
                            if (!pair.Value.UserIsCreator) removeItems++;
                        }
                        foreach (var pair in localMovedOutHash)
                        {
                            if (!pair.Value.Item1.UserIsCreator) removeItems++;
                        }
                    }
                    // The prompt appears only if something would be reverted; with
                    // AutoRevertReadOnlyFolders set the revert happens without asking.
                    if (removeItems > 0)
                    {
                        Logger.Instance.WriteLog("Asking user if we can revert");
                        if (!ConnectorSettings.Instance.AutoRevertReadOnlyFolders)
                        {
                            var dr = m_loader.AskQuestion(Localizer.Instance.GetText("READONLY_REVERT_WARNING_CAPTION"),
                                string.Format(Localizer.Instance.GetText("READONLY_REVERT_WARNING"), removeItems, folder.DisplayName));
                            if (dr == DialogResult.OK)
                            {
                                Logger.Instance.WriteLog("User choosed to revert");
                            }
                            else
                            {
                                Logger.Instance.WriteLog("User choosed to not sync now");
                                // Declining marks the task UserSkipped and jumps to FUNCTIONEXIT
                                // without reverting or sending anything, so the same local changes
                                // come up again next run.
                                task.SetFailure(ItemSyncTaskFailureCode.UserSkipped);
                                goto FUNCTIONEXIT;
                            }

                        }
                        else
                        {
                            Logger.Instance.WriteLog("Revert is automatic");
                        }
                    }
                    Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #4 reverting readonlys took time {2}", folder.FullPath,
                        folder.OutlookId, DateTime.Now - funcStarted));

                    funcStarted = DateTime.Now;
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Resolving permissions in folder {0}", folder.FullPath));
                    // Without the change right, every local flag change and every content change
                    // to an item the user did not create is reverted; in a public folder with the
                    // right, only read-only items are. Reverting drops the local records, so the
                    // run switches to FullSync and the server copies come back as remote adds.
                    if (!folder.CanChangeItem)
                    {
                        if (localFlagChangedHash.Count > 0)
                        {
                            CleanLocalFlagChangedHash(localFlagChangedHash);
                            type = SynchronizationType.FullSync;
                        }
                        if (localContentChangedHash.Count > 0)
                        {
                            CleanLocalContentChangedHash(localContentChangedHash, i => i != null && !i.UserIsCreator);
                            type = SynchronizationType.FullSync;
                        }
                    }
                    else if (folder.ShareType == ShareType.Public)
                    {
                        if (localFlagChangedHash.Count > 0)
                        {
                            CleanLocalFlagChangedHash(localFlagChangedHash, i => i != null && i.IsReadOnly);
                            type = SynchronizationType.FullSync;
                        }
                        if (localContentChangedHash.Count > 0)
                        {
                            CleanLocalContentChangedHash(localContentChangedHash, i => i != null && i.IsReadOnly);
                            type = SynchronizationType.FullSync;
                        }
                    }
                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                    }
                    else
                    {
                        // Without the add right, local adds and copies are deleted from Outlook
                        // and moved-in items are moved back to the folder their database record
                        // names; public folders do this only for read-only items. These steps
                        // remove no database records, so the sync type is left as it is.
                        if (!folder.CanAddItem)
                        {
                            if (localAddedHash.Count > 0)
                            {
                                CleanLocalAddedHash(localAddedHash);
                            }
                            if (localCopiedInHash.Count > 0)
                            {
                                CleanLocalCopiedInHash(localCopiedInHash);
                            }
                            if (localMovedInHash.Count > 0)
                            {
                                CleanLocalMovedInHash(localMovedInHash);
                            }
                        }
                        else if (folder.ShareType == ShareType.Public)
                        {
                            if (localAddedHash.Count > 0)
                            {
                                CleanLocalAddedHash(localAddedHash, i => i != null && i.IsReadOnly);
                            }
                            if (localCopiedInHash.Count > 0)
                            {
                                CleanLocalCopiedInHash(localCopiedInHash, i => i != null && i.IsReadOnly);
                            }
                            if (localMovedInHash.Count > 0)
                            {
                                CleanLocalMovedInHash(localMovedInHash, i => i != null && i.IsReadOnly);
                            }
                        }
                        if (IsAborting)
                        {
                            Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                        }
                        else
                        {
                            // Without the delete right, local deletes and moves out of items the
                            // user did not create are reverted by dropping their database records;
                            // FullSync then fetches them from the server again. Public folders
                            // with the right do the same for read-only items.
                            if (!folder.CanDeleteItem)
                            {
                                if (localDeletedHash.Count > 0)
                                {
                                    CleanLocalDeletedHash(localDeletedHash, i => i != null && !i.UserIsCreator);
                                    type = SynchronizationType.FullSync;
                                }
                                if (localMovedOutHash.Count > 0)
                                {
                                    CleanLocalMovedOutHash(localMovedOutHash, i => i != null && !i.UserIsCreator);
                                    type = SynchronizationType.FullSync;
                                }
                            }
                            else if (folder.ShareType == ShareType.Public)
                            {
                                if (localDeletedHash.Count > 0)
                                {
                                    CleanLocalDeletedHash(localDeletedHash, i => i != null && i.IsReadOnly);
                                    type = SynchronizationType.FullSync;
                                }
                                if (localMovedOutHash.Count > 0)
                                {
                                    CleanLocalMovedOutHash(localMovedOutHash, i => i != null && i.IsReadOnly);
                                    type = SynchronizationType.FullSync;
                                }
                            }
                            if (IsAborting)
                            {
                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                            }
                            else
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Permissions in folder {0} solved", folder.FullPath));
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Current buffer status: deleted={0}, movedout={1}, flagchanged={2}, contentchanged={3}, added={4}, movedin={5}, copiedin={6}",
                                    localDeletedHash.Count, localMovedOutHash.Count, localFlagChangedHash.Count, localContentChangedHash.Count,
                                    localAddedHash.Count, localMovedInHash.Count, localCopiedInHash.Count));

                                Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #5 solving permissions took time {2}", folder.FullPath,
                                    folder.OutlookId, DateTime.Now - funcStarted));

                                funcStarted = DateTime.Now;
                                // Remote change buffers keyed by IMAP UID, filled by
                                // GetRemoteChangesList.
                                var remoteDeletedHash = new Dictionary<long, Item>();
                                var remoteChangedHash = new Dictionary<long, Item>();
                                var remoteAddedHash = new Dictionary<long, Item>();
                                task.SyncState = SyncStatus.RemoteChanges;

                                Logger.Instance.WriteLog("Getting list of remote changes-start");

                                long targetSync;
                                long targetUIDValidity;

                                int totalItemsR;
                                int totalUnSeenR;

                                // moreItems goes in as calendarResyncForced; the task receives
                                // MoreItems when the change window had to be trimmed, which makes
                                // FUNCTIONEXIT or ItemDone enqueue another run.
                                if (!GetRemoteChangesList(folder, remoteDeletedHash, remoteChangedHash,
                                    remoteAddedHash, out targetSync, out targetUIDValidity, type, progress,
                                    moreItems, out totalItemsR, out totalUnSeenR, task))
                                {
                                    Logger.Instance.WriteLog("Getting list of remote changes- failure");
                                    task.SetFailure(ItemSyncTaskFailureCode.GetRemoteChangesList);
                                }
                                else
                                {
                                    if (IsAborting)
                                    {
                                        Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                    }
                                    else
                                    {
                                        Logger.Instance.WriteLog(
                                            string.Format(@"Getting list of remote changes-end - RemoteDeletes={0}, RemoteChanges={1}, RemoteAdds={2}",
                                            remoteDeletedHash.Count,
                                            remoteChangedHash.Count,
                                            remoteAddedHash.Count));

                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Current buffer status: deleted={0}, movedout={1}, flagchanged={2}, contentchanged={3}, added={4}, movedin={5}, copiedin={6}",
                                            localDeletedHash.Count, localMovedOutHash.Count, localFlagChangedHash.Count, localContentChangedHash.Count,
                                            localAddedHash.Count, localMovedInHash.Count, localCopiedInHash.Count));

                                        // targetSync is the server's highest mod-sequence, or 0
                                        // when this round's changes were trimmed and the folder is
                                        // set to run again.
                                        task.TargetModSeq = targetSync;
                                        task.TargetUIDValidity = targetUIDValidity;

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #6 getting remote changes took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format(@"Solving conflicts in folder {0}", folder.FullPath));

                                        // Server wins. A remote delete cancels every local change
                                        // to the same item, and an item deleted on both sides also
                                        // loses its remote delete as already done. Entries are
                                        // matched by EntryID: remote deletes are database items,
                                        // and remote changes got the database entry id in
                                        // GetRemoteChangesList.
                                        if (ConnectorSettings.Instance.ServerWins)
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Server wins"));
                                            var removeLocal = new List<long>();
                                            foreach (var pair in remoteDeletedHash)
                                            {
                                                if (localDeletedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localDeletedHash.Remove(pair.Value.EntryID);
                                                    removeLocal.Add(pair.Key);
                                                }
                                                if (localMovedOutHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localMovedOutHash.Remove(pair.Value.EntryID);
                                                }
                                                if (localFlagChangedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localFlagChangedHash.Remove(pair.Value.EntryID);
                                                }
                                                if (localContentChangedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localContentChangedHash.Remove(pair.Value.EntryID);
                                                }
                                            }

                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }

                                            // Removed after the loop because a dictionary cannot
                                            // be changed while it is being enumerated.
                                            foreach (var index in removeLocal)
                                            {
                                                remoteDeletedHash.Remove(index);
                                            }
                                            removeLocal.Clear();

                                            // A remote change to an item deleted or moved away
                                            // locally brings it back: it joins the remote adds,
                                            // its database record is queued for deletion, its
                                            // EntryID is cleared and the change entry is dropped.
                                            // Local flag changes to the same item lose to the
                                            // remote ones.
                                            foreach (var pair in remoteChangedHash)
                                            {
                                                if (localDeletedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localDeletedHash.Remove(pair.Value.EntryID);
                                                    // If the UID is already a remote add, the existing
                                                    // add is kept and the collision is only logged.
                                                    if (!SafeDictionaryAdd(remoteAddedHash, pair.Key, pair.Value))
                                                    {
                                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("SyncItems, failure of remoteAddedHash, key already exists"));
                                                    }
                                                    fastItemDelete.Add(pair.Value);
                                                    removeLocal.Add(pair.Key);
                                                    // Empty ID = -not in outlook-
                                                    pair.Value.EntryID = "";
                                                }
                                                if (localMovedOutHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localMovedOutHash.Remove(pair.Value.EntryID);
                                                    if (!SafeDictionaryAdd(remoteAddedHash, pair.Key, pair.Value))
                                                    {
                                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("SyncItems, failure of remoteAddedHash, localMovedOutHash, key already exists"));
                                                    }
                                                    fastItemDelete.Add(pair.Value);
                                                    pair.Value.EntryID = ""; // Empty ID = -not in outlook-
                                                    removeLocal.Add(pair.Key);
                                                }
                                                if (localFlagChangedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    localFlagChangedHash.Remove(pair.Value.EntryID);
                                                }
                                                // Content changed on both sides of a groupware
                                                // calendar item, so the iCalendar sequences decide.
                                                // Example: server 2, local 3: the remote change is
                                                // dropped and the local content is sent. Server 3,
                                                // local 2, or either side unknown (-1): the local
                                                // change is dropped.
                                                if (localContentChangedHash.ContainsKey(pair.Value.EntryID))
                                                {
                                                    // iCalendar sequence support
                                                    var localSeq = -1;
                                                    if (folder.IsGroupware && folder.DefaultFolderType == DefaultFolderType.Event)
                                                    {
                                                        // The appointment is opened through the session by
                                                        // entry id only to read its sequence, and released
                                                        // right away.
                                                        var appt = ZaltaVex.Session.GetItemByEntryID(pair.Value.EntryID) as ZaltaVex.AppointmentClass;
                                                        if (appt != null)
                                                        {
                                                            localSeq = appt.Sequence;
                                                            appt.Release();
                                                            appt = null;
                                                        }
                                                    }
                                                    if (pair.Value.ImipSequence != -1 && localSeq != -1 && pair.Value.ImipSequence < localSeq)
                                                    {
                                                        // client wins!, do not delete from client
                                                        removeLocal.Add(pair.Key);
                                                        Logger.Instance.WriteLog(
                                                            $"Calendar sync conflict detected (content changed on both sides): folder: {folder.FullPath}, client wins, server sequence: {pair.Value.ImipSequence}, client sequence: {localSeq}!");
                                                    }
                                                    else
                                                    {
                                                        localContentChangedHash.Remove(pair.Value.EntryID);
                                                    }

                                                }
                                            }
                                            // execute foreach delayed itemops
                                            fastItemDelete.Flush();

                                            // Drops the remote changes that were turned into adds
                                            // or lost to a newer local sequence.
                                            foreach (var index in removeLocal)
                                            {
                                                remoteChangedHash.Remove(index);
                                            }

                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }
                                        else
                                        {
                                            // Client wins. Local deletes, moves out, flag changes
                                            // and content changes cancel the remote deletes and
                                            // changes for the same UID. When both sides deleted an
                                            // item, both entries are dropped because neither side
                                            // has anything left to do.
                                            var removeLocal = new List<string>();
                                            foreach (var pair in localDeletedHash)
                                            {
                                                if (remoteDeletedHash.ContainsKey(pair.Value.Uid))
                                                {
                                                    remoteDeletedHash.Remove(pair.Value.Uid);
                                                    removeLocal.Add(pair.Key);
                                                }
                                                if (remoteChangedHash.ContainsKey(pair.Value.Uid))
                                                {
                                                    remoteChangedHash.Remove(pair.Value.Uid);
                                                }
                                            }
                                            foreach (var index in removeLocal)
                                            {
                                                localDeletedHash.Remove(index);
                                            }
                                            removeLocal.Clear();

                                            foreach (var pair in localMovedOutHash)
                                            {
                                                if (remoteDeletedHash.ContainsKey(pair.Value.Item1.Uid))
                                                {
                                                    remoteDeletedHash.Remove(pair.Value.Item1.Uid);
                                                }
                                                if (remoteChangedHash.ContainsKey(pair.Value.Item1.Uid))
                                                {
                                                    remoteChangedHash.Remove(pair.Value.Item1.Uid);
                                                }
                                            }

                                            foreach (var pair in localFlagChangedHash)
                                            {
                                                if (remoteDeletedHash.ContainsKey(pair.Value.Item1.Uid))
                                                {
                                                    remoteDeletedHash.Remove(pair.Value.Item1.Uid);
                                                }
                                                if (remoteChangedHash.ContainsKey(pair.Value.Item1.Uid))
                                                {
                                                    remoteChangedHash.Remove(pair.Value.Item1.Uid);
                                                }
                                            }

                                            Item itemJust;
                                            foreach (var pair in localContentChangedHash)
                                            {
                                                if (remoteDeletedHash.ContainsKey(pair.Value.Uid))
                                                {
                                                    remoteDeletedHash.Remove(pair.Value.Uid);
                                                }
                                                // Content changed on both sides of a groupware
                                                // calendar item: a known local sequence lower than
                                                // the server's lets the server win, so the local
                                                // content change is dropped (example: local 1,
                                                // server 2). Otherwise the remote change is dropped
                                                // and the local content is sent.
                                                if (remoteChangedHash.TryGetValue(pair.Value.Uid, out itemJust))
                                                {
                                                    // iCalendar sequence support
                                                    var localSeq = -1;
                                                    if (folder.IsGroupware && folder.DefaultFolderType == DefaultFolderType.Event)
                                                    {
                                                        var appt = ZaltaVex.Session.GetItemByEntryID(pair.Value.EntryID) as ZaltaVex.AppointmentClass;
                                                        if (appt != null)
                                                        {
                                                            localSeq = appt.Sequence;
                                                            appt.Release();
                                                            appt = null;
                                                        }
                                                    }
                                                    if (itemJust.ImipSequence != -1 && localSeq != -1 && localSeq < itemJust.ImipSequence)
                                                    {
                                                        // server wins
                                                        removeLocal.Add(pair.Key);
                                                        Logger.Instance.WriteLog(
                                                            $"Calendar sync conflict detected (content changed on both sides): folder: {folder.FullPath}, server wins, server sequence: {itemJust.ImipSequence}, client sequence: {localSeq}!");
                                                    }
                                                    else
                                                    {
                                                        remoteChangedHash.Remove(pair.Value.Uid);
                                                    }
                                                }
                                            }
                                            // Local content changes are removed after the loop,
                                            // for the same enumeration reason as above.
                                            foreach (var index in removeLocal)
                                            {
                                                localContentChangedHash.Remove(index);
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }

                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Current buffer status: deleted={0}, movedout={1}, flagchanged={2}, contentchanged={3}, added={4}, movedin={5}, copiedin={6}",
                                            localDeletedHash.Count, localMovedOutHash.Count, localFlagChangedHash.Count, localContentChangedHash.Count,
                                            localAddedHash.Count, localMovedInHash.Count, localCopiedInHash.Count));

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #7 solving conflicts took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;

                                        // Remote adds become one GetItems request. Groupware items
                                        // other than Files are fetched with body; Files items, and
                                        // mail, take the body when ShouldDoFullDownload accepts
                                        // the expected size, and mail also when IsFullDownload is
                                        // set. Everything else fetches headers only.
                                        GetItems remoteAddItemsRequest = null;
                                        if (remoteAddedHash.Count > 0)
                                        {
                                            var items = new Item[remoteAddedHash.Count];
                                            var i = 0;
                                            foreach (var pair in remoteAddedHash)
                                            {
                                                items[i] = pair.Value;
                                                if (folder.IsGroupware)
                                                {
                                                    if (folder.DefaultFolderType != DefaultFolderType.Files)
                                                    {
                                                        // Tasks etc.
                                                        pair.Value.RequestDownload(ItemPart.Body);
                                                    }
                                                    else
                                                    {
                    
                                                        if (ShouldDoFullDownload(pair.Value.NormalizedExpectedSize))
                                                        {
                                                            pair.Value.RequestDownload(ItemPart.Body);
                                                        }
                                                        else
                                                        {
                                                            pair.Value.RequestDownload(ItemPart.Headers);
                                                        }
                                                    }
                                                }
                                                else
                                                {                                                    
                                                    if (pair.Value.IsFullDownload ||
                                                    ShouldDoFullDownload(pair.Value.NormalizedExpectedSize))
                                                    {
                                                        pair.Value.RequestDownload(ItemPart.Body);
                                                    }
                                                    else
                                                    {
                                                        pair.Value.RequestDownload(ItemPart.Headers);
                                                    }
                                                }
                                                // Registered with the task as a Fetch; ItemDone
                                                // reports each finished item to the same task, and
                                                // the folder run ends when the task reports itself
                                                // complete.
                                                task.AddItem(pair.Value, SyncOperationType.Fetch);
                                                i++;
                                            }
                                            if (items.Length != 0)
                                            {
                                                // The request is only built here; it is queued at
                                                // the end, after the synchronous steps, and only
                                                // when the task holds items.
                                                remoteAddItemsRequest = new GetItems(items);
                                                remoteAddItemsRequest.ItemCompleted += OnAsyncRequestItemCompleted;
                                                remoteAddItemsRequest.RequestCompleted += OnAsyncRequestCompleted;
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }
                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #8 remote adds took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.RemoteFlagChanges;

                                        GetItems remoteFlagChangeItemsRequest = null;
                                        // Remote changes to mail are flag changes and are applied
                                        // straight to the Outlook item. Groupware items are
                                        // fetched again: Files items with body only if already
                                        // fully downloaded, other groupware always with body.
                                        if (remoteChangedHash.Count > 0)
                                        {
                                            if (!folder.IsGroupware)
                                            {
                                                var fastItemUpdateFlags = new FastItemUpdateFlags(m_database, 10, folder);
                                                foreach (var pair in remoteChangedHash)
                                                {
                                                    // ChangeItemFlag returning true means the Outlook
                                                    // item was updated; only those records go into the
                                                    // database batch.
                                                    if (m_itemManager.ChangeItemFlag(pair.Value))
                                                    {
                                                        fastItemUpdateFlags.Add(pair.Value);
                                                    }
                                                }
                                                // Flush writes the remaining batch; Destruct
                                                // follows, and the helper is not used again.
                                                fastItemUpdateFlags.Flush();
                                                fastItemUpdateFlags.Destruct();
                                            }
                                            else
                                            {
                                                var items = new Item[remoteChangedHash.Count];
                                                var i = 0;
                                                foreach (var pair in remoteChangedHash)
                                                {
                                                    items[i] = pair.Value;
                                                    if (folder.DefaultFolderType == DefaultFolderType.Files)
                                                    {
                                                        if (pair.Value.FullyDownloaded)
                                                        {
                                                            pair.Value.RequestDownload(ItemPart.Body);
                                                        }
                                                        else
                                                        {
                                                            pair.Value.RequestDownload(ItemPart.Headers);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        pair.Value.RequestDownload(ItemPart.Body);
                                                    }
                                                    task.AddItem(pair.Value, SyncOperationType.Fetch);
                                                    i++;
                                                }
                                                if (items.Length != 0)
                                                {
                                                    remoteFlagChangeItemsRequest = new GetItems(items);
                                                    remoteFlagChangeItemsRequest.ItemCompleted += OnAsyncRequestItemCompleted;
                                                    remoteFlagChangeItemsRequest.RequestCompleted += OnAsyncRequestCompleted;
                                                }
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #9 remote flag change took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.RemoteDelete;
                                        // Remote deletes: the Outlook item is deleted first and
                                        // its database record is queued only when that worked.
                                        // okDelete stays false after the first failed Add, so any
                                        // failed Add, like a failed Flush, marks the task
                                        // LocalDeleteItems.
                                        if (remoteDeletedHash.Count > 0)
                                        {
                                            var canDelete = true;
                                            var okDelete = true;
                                            foreach (var pair in remoteDeletedHash)
                                            {
                                                if (m_itemManager.DeleteItem(pair.Value))
                                                {
                                                    okDelete &= fastItemDelete.Add(pair.Value);
                                                }
                                                if (!okDelete)
                                                {
                                                    canDelete = false;
                                                }
                                            }
                                            canDelete = ((canDelete & fastItemDelete.Flush()) & okDelete);

                                            if (!canDelete)
                                            {
                                                task.SetFailure(ItemSyncTaskFailureCode.LocalDeleteItems);
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }

                                        Logger.Instance.WriteLog(
                                            string.Format("Syncing folder {0}, {1} #10 remote delete took time {2}",
                                                folder.FullPath,
                                                folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.LocalMove;
                                        // Local moves out. Items that may not leave this folder on
                                        // the server (no delete right and not created by the user,
                                        // or no add right on the target) are moved back in
                                        // Outlook; the rest are moved on the server with CopyOut.
                                        // An unconfirmed server move turns the item into a local
                                        // delete, which the next step removes from the server.
                                        if (localMovedOutHash.Count > 0)
                                        {
                                            List<Tuple<Item, Folder>> pendingItems =
                                                new List<Tuple<Item, Folder>>(localMovedOutHash.Values);

                                            foreach (var pair in localMovedOutHash.Values)
                                            {
                                                // owner if all permissions are granted -> move physically is allowed
                                                if (!folder.CanDeleteItem && !pair.Item1.UserIsCreator || !pair.Item2.CanAddItem)
                                                {
                                                    // Moved back into this folder in Outlook, so its
                                                    // database record needs no change and it is left out
                                                    // of the server move.
                                                    m_itemManager.MoveItem(pair.Item1, folder.OutlookId);
                                                    pendingItems.Remove(pair);
                                                }
                                            }

                                            if (pendingItems.Count > 0)
                                            {
                                                var okItems = new Dictionary<Item, long>();
                                                // okItems receives the items the server confirmed;
                                                // only these get their database location updated
                                                // through the batch.
                                                m_syncIMAPClient.CopyOut(folder, pendingItems, true, okItems);
                                                foreach (var pair in pendingItems)
                                                {
                                                    if (okItems.ContainsKey(pair.Item1))
                                                    {
                                                        fastUpdateItemAfterMove.Add(pair.Item1);
                                                    }
                                                    else
                                                    {
                                                        // Server move not confirmed: the item is treated as
                                                        // deleted from this folder, which is why this step
                                                        // runs before the local delete step.
                                                        if (!SafeDictionaryAdd(localDeletedHash, pair.Item1.EntryID, pair.Item1))
                                                        {
                                                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("SyncItems, failure of localDeletedHash, okItems, key already exists"));
                                                        }
                                                    }
                                                    if (IsAborting)
                                                    {
                                                        Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                        goto FUNCTIONEXIT;
                                                    }
                                                }
                                                fastUpdateItemAfterMove.Flush();
                                            }
                                        }

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #12 local moved took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.LocalDelete;
                                        // The server delete comes first; the database records are
                                        // removed only after it succeeded, and a failure in either
                                        // step marks the task RemoteDeleteItems.
                                        if (localDeletedHash.Count > 0)
                                        {
                                            var okIts = false;
                                            var deleteItems = new List<Item>(localDeletedHash.Values);
                                            if (m_syncIMAPClient.DeleteItems(folder, deleteItems))
                                            {
                                                okIts = m_database.DeleteItems(folder, deleteItems);
                                            }
                                            if (!okIts)
                                            {
                                                task.SetFailure(ItemSyncTaskFailureCode.RemoteDeleteItems);
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #13 local delete took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.LocalFlagChanges;
                                        // Local flag changes are sent with SetFlags. For items
                                        // whose tag hash changed, each Outlook category not yet
                                        // handled in this batch goes through CategoryManager; the
                                        // database flags are written only when there were no new
                                        // tags or SetTagColors returned Ok.
                                        if (localFlagChangedHash.Count > 0)
                                        {
                                            var itemsFlagchanged = new List<Tuple<Item, Item.Flags>>(localFlagChangedHash.Values);
                                            var allRight = false;
                                            if (m_syncIMAPClient.SetFlags(folder, itemsFlagchanged))
                                            {
                                                var okItems = new List<Item>();
                                                var newTags = new List<TagColor>();
                                                // Categories already handled in this batch, so a
                                                // category shared by several items is added and sent
                                                // once.
                                                var oldTags = new HashSet<string>();

                                                foreach (var itemTuple in itemsFlagchanged)
                                                {
                                                    if (itemTuple.Item1.CreatedTagsHash != itemTuple.Item1.DBTagsHash)
                                                    {
                                                        // new tags (flags) may have changed
                                                        foreach (var tag in itemTuple.Item1.Tags)
                                                        {
                                                            if (!oldTags.Contains(tag))
                                                            {
                                                                // Only categories for which AddCategoryFromOutlook
                                                                // returns true are recorded and sent with
                                                                // SetTagColors; the others are not retried within
                                                                // this batch.
                                                                if (CategoryManager.AddCategoryFromOutlook(tag))
                                                                {
                                                                    // Sync just new added
                                                                    // We do not even need to send category color
                                                                    oldTags.Add(tag);
                                                                    newTags.Add(new TagColor(tag));
                                                                }                                                                
                                                            }
                                                        }
                                                    }
                                                    // The new flags are stored on the item before it is
                                                    // added to the list handed to UpdateItemFlags.
                                                    itemTuple.Item1.RawFlags = itemTuple.Item2;
                                                    okItems.Add(itemTuple.Item1);
                                                }

                                                if (newTags.Count == 0 || m_syncIMAPClient.SetTagColors(newTags) == CallResult.Ok)
                                                {
                                                    allRight = m_database.UpdateItemFlags(folder, okItems);
                                                }
                                            }
                                            if (!allRight)
                                            {
                                                task.SetFailure(ItemSyncTaskFailureCode.RemoteFlagsChange);
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }
                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #11 local flag change took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        // Local moves in: the server move is tried with CopyIn.
                                        // Items it did not confirm are appended instead through
                                        // the local add step, which is why this step runs before
                                        // that one.
                                        if (localMovedInHash.Count > 0)
                                        {
                                            var movedInHash = new List<Item>(localMovedInHash.Values);
                                            var okItems = new Dictionary<Item, long>();
                                            m_syncIMAPClient.CopyIn(folder, movedInHash, true, okItems);
                                            foreach (var pair in movedInHash)
                                            {
                                                if (!okItems.ContainsKey(pair))
                                                {
                                                    if (!SafeDictionaryAdd(localAddedHash, pair.EntryID, pair))
                                                    {
                                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("SyncItems, failure of localAddedHash, not success, put to append, key already exists"));
                                                    }
                                                }
                                                else
                                                {
                                                    fastUpdateItemAfterMove.Add(pair);
                                                }
                                                if (IsAborting)
                                                {
                                                    Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                    goto FUNCTIONEXIT;
                                                }
                                            }
                                            fastUpdateItemAfterMove.Flush();
                                        }

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #14 local moved in took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        task.SyncState = SyncStatus.LocalCopied;
                                        if (localCopiedInHash.Count > 0)
                                        {
                                            // origIds holds the source entry IDs and newIds the new
                                            // copies' entry IDs, passed in matching order. Copies
                                            // that could not be handled are collected in
                                            // notHandledIds and appended as new items.
                                            var origIds = new List<string>();
                                            var newIds = new List<string>();
                                            var notHandledIds = new List<string>();
                                            foreach (var pair in localCopiedInHash)
                                            {
                                                origIds.Add(pair.Value.EntryID);
                                                newIds.Add(pair.Key);
                                            }
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Calling item copy {0}", folder.OutlookId));
                                            // HandleItemCopy runs with newIds, so the copies
                                            // Outlook already made are not copied again there;
                                            // copies it could not handle come back in
                                            // notHandledIds.
                                            HandleItemCopy(folder.OutlookId, origIds, newIds, notHandledIds);
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                            // These entries carry a null value, so the local add
                                            // step reads each item from Outlook by its entry id
                                            // like any other add.
                                            foreach (var pair in notHandledIds)
                                            {
                                                if (!SafeDictionaryAdd(localAddedHash, pair, null))
                                                {
                                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("SyncItems, failure of localAddedHash, items which could not be handled, key already exists"));
                                                }
                                            }
                                        }

                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #15 local copied took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        AddItems addItemsRequest = null;
                                        // Local adds: each entry id is read from Outlook into a
                                        // new Item with a buffer under the temp path. The items
                                        // are appended with AddItems, and
                                        // OnAsyncAppendRequestItemCompleted hands them back to
                                        // Outlook as RemoteAdd actions.
                                        if (localAddedHash.Count > 0)
                                        {
                                            var items = new List<Item>();
                                            foreach (var pair in localAddedHash)
                                            {
                                                var item = new Item(folder);
                                                item.CreateInternalBuffer(ConnectorSettings.Instance.ApplicationTempPath);
                                                // GetItem fills the new Item from the Outlook item
                                                // with this entry id; entries it cannot read are
                                                // skipped without marking the task failed.
                                                if (m_itemManager.GetItem(pair.Key, item))
                                                {
                                                    // please note: uid ASSUMED, not confirmed (this is following uid in the database, not an uid which has been really added on Zaltavex mail)
                                                    item.ResetReading();
                                                    item.OpenWithFile(item.FileName);
                                                    // Marked as created by the user because it was
                                                    // created locally; the permission checks of later
                                                    // runs use this flag to decide what may be reverted.
                                                    item.UserIsCreator = true;
                                                    items.Add(item);
                                                    task.AddItem(item, SyncOperationType.Append);
                                                }
                                                if (IsAborting)
                                                {
                                                    Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                    goto FUNCTIONEXIT;
                                                }
                                            }
                                            if (items.Count > 0)
                                            {
                                                addItemsRequest = new AddItems(items);
                                                addItemsRequest.ItemCompleted += OnAsyncAppendRequestItemCompleted;
                                                addItemsRequest.RequestCompleted += OnAsyncRequestCompleted;
                                            }
                                            if (IsAborting)
                                            {
                                                Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                goto FUNCTIONEXIT;
                                            }
                                        }
                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #16 local add took time {2}",
                                            folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        funcStarted = DateTime.Now;
                                        AddItems contentItemsRequest = null;
                                        // Content changes are appended again only for groupware
                                        // and drafts. The existing database item is reused, and
                                        // OnAsyncUpdateRequestItemCompleted hands the result back
                                        // to Outlook as a RemoteUpdate action.
                                        if (localContentChangedHash.Count > 0)
                                        {
                                            //only means something in case of groupware or drafts
                                            //otherwise item was deleted and then added in this case, so DoDeleteItem was called
                                            if (folder.IsGroupware || folder.IsDrafts)
                                            {
                                                var items = new List<Item>();

                                                foreach (var pair in localContentChangedHash)
                                                {
                                                    var item = pair.Value;
                                                    item.CreateInternalBuffer(ConnectorSettings.Instance.ApplicationTempPath);
                                                    if (m_itemManager.GetItem(pair.Key, item))
                                                    {
                                                        // please note: uid ASSUMED, not confirmed (this is following uid in the database, not an uid which has been really added on Zaltavex mail)
                                                        item.ResetReading();
                                                        item.OpenWithFile(item.FileName);
                                                        items.Add(item);
                                                        task.AddItem(item, SyncOperationType.Append);
                                                    }
                                                    if (IsAborting)
                                                    {
                                                        Logger.Instance.WriteLog("Stopping itemsync due to Outlook stop");
                                                        goto FUNCTIONEXIT;
                                                    }
                                                }
                                                if (items.Count > 0)
                                                {
                                                    contentItemsRequest = new AddItems(items);
                                                    contentItemsRequest.ItemCompleted += OnAsyncUpdateRequestItemCompleted;
                                                    contentItemsRequest.RequestCompleted += OnAsyncRequestCompleted;
                                                }
                                            }
                                        }
                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #17 local content change took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));

                                        // Stores the administer right seen now and clears the
                                        // resync request; the forceResync check at the start of
                                        // the next run compares against these values.
                                        if (folder.IsShared && folder.DefaultFolderType == DefaultFolderType.Event)
                                        {
                                            Logger.Instance.WriteLog("Resolving shared calendar folder");
                                            m_database.CalendarResyncSetAdministered(folder.FolderId, folder.CanAdministerFolder);
                                            m_database.CalendarResyncSetResyncRequested(folder.FolderId, false);
                                        }

                                        funcStarted = DateTime.Now;
                                        // With async work queued, the requests go out in the order
                                        // remote adds, local adds, remote groupware changes,
                                        // content updates, and only those that were built. The
                                        // method then returns without passing FUNCTIONEXIT.
                                        if (task.Count > 0)
                                        {
                                            task.SyncState = SyncStatus.AsyncRequests;
                                            /// From the connection side there is never done more than 2 connections, becasue the communication semaphore
                                            /// doing the real control, so far running all items in Task list - just in case of some server,
                                            /// where making more than 2 connections might play nicely. But just adding into response queue,
                                            /// One thing we may do - clearing growing folders - lock put-lock load
                                            /// Zero advantages because it is critical resource
                                            if (remoteAddItemsRequest != null) m_asyncIMAPClient.AddRequest(remoteAddItemsRequest);
                                            if (addItemsRequest != null) m_asyncIMAPClient.AddRequest(addItemsRequest);
                                            if (remoteFlagChangeItemsRequest != null) m_asyncIMAPClient.AddRequest(remoteFlagChangeItemsRequest);
                                            if (contentItemsRequest != null) m_asyncIMAPClient.AddRequest(contentItemsRequest);

                                            // The folder stays in m_syncInProgress and the
                                            // exclusive marker stays set; ItemDone removes the
                                            // task, enqueues the waiting or repeated sync and
                                            // clears the marker once the last item is reported.
                                            return; // everything other than this is done in the incoming thread handler 
                                            // this is only place where function may "sucessfully" or "non-sucesfully" end in the middleware
                                        }
                                        Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} #18 proceeding requests took time {2}", folder.FullPath,
                                            folder.OutlookId, DateTime.Now - funcStarted));
                                        // Finished without async work: a FullSync dismisses the
                                        // planned slow sync and records now as its date.
                                        if (type == SynchronizationType.FullSync)
                                        {
                                            Zaltavex.OutlookConnectorStorage.Settings.
                                                SynchronizationDriver.Instance.DismissSlowSync(folder);
                                            Zaltavex.OutlookConnectorStorage.Settings.
                                                SynchronizationDriver.Instance.SetLastSlowSyncDate(folder,
                                                    System.DateTime.Now);
                                        }
                                        else // also can be done step-by-step
                                        {
                                            // For NormalSync, an Outlook item count that differs
                                            // from the server's count schedules a slow sync,
                                            // unless the stored slow-sync date has today's day and
                                            // month. Example: Outlook holds 120 items, the server
                                            // reported 118 and the last slow sync was yesterday,
                                            // so a slow sync is scheduled.
                                            var outlookFolder = FolderManagerOOM.GetFolderFromID(folder.OutlookId);
                                            if (outlookFolder != null)
                                            {
                                                if (outlookFolder.Items.Count != totalItemsR)
                                                {
                                                    var curTime = Zaltavex.OutlookConnectorStorage.Settings.
                                                    SynchronizationDriver.Instance.GetLastSlowSyncDate(folder);
                                                    var now = System.DateTime.Now;
                                                    if (curTime.Day == now.Day && curTime.Month == now.Month)
                                                    {
                                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(
                                                            Zaltavex.GarviTra.Log.LogLevel.HighPriority,
                                                            string.Format("Slow sync of folder {0} already performed", folder.FullPath));
                                                    }
                                                    else
                                                    {
                                                        Zaltavex.OutlookConnectorStorage.Settings.
                                                        SynchronizationDriver.Instance.ScheduleSlowSync(folder);
                                                    }
                                                }
                                                else // No local modification & different count of unread messages
                                                if (m_itemManager.NothingIsIgnored() &&
                                                    totalUnSeenR != -1 &&
                                                    outlookFolder.UnReadItemCount != totalUnSeenR)
                                                {
                                                    // A differing unread count while no item is ignored
                                                    // is only logged; no slow sync is planned for it.
                                                    Logger.Instance.WriteLog("Slow sync planning disabled, on purpose");
                                                }
                                                // GetFolderFromID returns a COM object, which is
                                                // released here once the counts have been read.
                                                if (Marshal.IsComObject(outlookFolder)) Marshal.ReleaseComObject(outlookFolder);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Common exit: unregisters the folder and lets the task finish. Then it enqueues the
            // waiting exclusive folder, and either enqueues this folder again when the window was
            // trimmed or records the last item sync time. The exclusive marker is cleared for
            // every folder that reaches this point.
            FUNCTIONEXIT:
            m_syncInProgress.Remove(folder.OutlookId);
            if (task != null)
            {
                task.TaskCompleted(folder);
                if (!string.IsNullOrEmpty(task.AnotherFolder))
                {
                    // The inbox or calendar that arrived while this folder ran is synced next.
                    m_syncerCore.EnqueueRequest(new ItemSynchronization(task.AnotherFolder));
                }
                if (task.MoreItems)
                {
                    m_syncerCore.EnqueueRequest(new ItemSynchronization(folder.OutlookId));
                }
                else
                {
                    // Recorded only when no repeat is needed, so a folder whose changes were
                    // trimmed is not taken as up to date.
                    m_syncerCore.SetFolderLastItemSyncTime(folder.OutlookId, DateTime.Now);
                }
            }
            lock (m_locker)
            {
                m_mutuallyExclusiveSyncInProgress = "";
            }
            Logger.Instance.WriteLog(string.Format("Syncing folder {0}, {1} took time {2}", folder.FullPath,
                    folder.OutlookId, DateTime.Now - startSync));
        }

        /// <summary>
        /// Copies the listed items into the target folder; with no new entry ids given, the
        /// connector makes the Outlook copies itself.
        /// </summary>
        public void HandleItemCopy(string targetEntryId, List<string> origids)
        {
            HandleItemCopy(targetEntryId, origids, (List<string>)null, false);
        }

        /// <summary>
        /// deletes listed items from the database, moving it into the specified
        /// folder and moving is reflected in the database, or throwing it away 
        /// in the case of having write access problem so it would be done on 
        /// another way later on
        /// </summary>
        /// <param name="targetEntryId"></param>
        /// <param name="origids"></param>
        public void HandleItemCopy(string targetEntryId, List<string> origids, bool move)
        {
            // Same as the two-argument overload, with move choosing between moving and copying;
            // there is no list for unhandled ids.
            HandleItemCopy(targetEntryId, origids, (List<string>)null, move);
        }

        /// <summary>
        /// With newids given and no list for unhandled ids, copies whose server step fails are not
        /// reported back to the caller.
        /// </summary>
        public void HandleItemCopy(string targetEntryId, List<string> origids, List<string> newids, bool move)
        {
            HandleItemCopyOOM(targetEntryId, origids, newids, null, move);
        }

        /// <summary>
        /// implements process where we:
        /// 1. get an copied item from the outlook object, meaning that the item has
        /// been copied in Outlook which is not expected by Zaltavex, and sould be resolved
        /// 2. get the original place of the original item, and look if there is somewhere
        /// 3. if yes, we may continue (item not copied previously) - and do a copy in Zaltavex
        /// to make a copy from Zaltavex
        /// 4. otherwise we throw the copied item away, since the original is not existing
        /// </summary>
        /// <param name="targetEntryId"></param>
        /// <param name="origids"></param>
        /// <param name="newids"></param>
        public void HandleItemCopy(string targetEntryId, List<string> origids, List<string> newids)
        {
            HandleItemCopyOOM(targetEntryId, origids, newids, null, false);
        }

        /// <summary>
        /// The overload used by SyncItems: unhandled entry ids are collected so the caller can
        /// append them as new items.
        /// </summary>
        public void HandleItemCopy(string targetEntryId, List<string> origids, List<string> newids, List<string> nothandleduids)
        {
            HandleItemCopyOOM(targetEntryId, origids, newids, nothandleduids, false);
        }
        /// <summary>
        /// implements a move between two Zaltavex folders
        /// 1. moves the item physically in Zaltavex
        /// 2. moves the item in the database of the connector
        /// </summary>
        /// <param name="targetEntryId"></param>
        /// <param name="origids"></param>
        /// <param name="nothandleduids"></param>
        /// <param name="move"></param>
        public void HandleItemCopyOOM(string targetEntryId, List<string> origids,
            List<string> newids, List<string> nothandleduids, bool move)
        {
            // Mirrors an Outlook copy or move onto the server and into the database. A null newids
            // means the connector performs the Outlook copy or move itself; with newids, Outlook
            // already holds the copies and newids[i] is the copy of origids[i]. Items unknown to
            // the database or not confirmed by the server fall back to doPhysical.
            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Handling item copy (is move {0})", move));
            // A null or empty list does nothing, not even opening the target folder.
            if (origids != null && origids.Count > 0)
            {
                var outlook = newids == null;

                // A COM folder object, released in the finally block on every path, including the
                // early return for an unknown database folder.
                var targetFolder = FolderManagerOOM.GetFolderFromID(targetEntryId);
                int readOnlyItems = 0;
                try
                {
                    if (targetFolder != null)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Target folder {0}, {1}", targetFolder.Name, targetEntryId));
                        Folder dbFolder = m_database.GetFolder(targetEntryId);
                        // A target folder the database does not know is not synchronized, so
                        // nothing is done for it.
                        if (dbFolder == null)
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Operations on folder ({0}) are supressed", targetEntryId));
                            return;
                        }
                        var doPhysical = new List<string>();

                        if (dbFolder != null)
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Target folder in our DB {0}", dbFolder.FullPath));
                            var itemsToProcess = new List<Item>();
                            var itemsToProcessNewids = new List<string>();
                            // Known items go to itemsToProcess with their new ids at the same
                            // index; read-only items are skipped when moving and counted for the
                            // message; unknown ids go to doPhysical. Example: origids [a, b, c],
                            // newids [x, y, z], b read-only and move set: itemsToProcess is [a, c]
                            // with [x, z].
                            for (int i = 0; i < origids.Count; i++)
                            { 
                                var origid = origids[i];
                                // get the item from database
                                Item localItem = m_database.GetItemGlobal(origid);
                                if (localItem != null)
                                {
                                    if (move && localItem.IsReadOnly)
                                    {
                                        readOnlyItems++;
                                        continue;
                                    }
                                    itemsToProcess.Add(localItem);
                                    if (newids != null)
                                    {
                                        itemsToProcessNewids.Add(newids[i]);
                                    }
                                }
                                else
                                {
                                    doPhysical.Add(origid);
                                }
                            }
                            if (itemsToProcess.Count > 0)
                            {
                                var okItems = new Dictionary<Item, long>();
                                // CopyIn copies or moves the items into the target on the server;
                                // okItems receives the items it confirmed.
                                m_syncIMAPClient.CopyIn(dbFolder, itemsToProcess, move, okItems);
                                FastUpdateItemAfterMove fastUpdateItemAfterMove = new FastUpdateItemAfterMove(m_database, 10);
                                for (int i = 0; i < itemsToProcess.Count;i++)
                                {
                                    var item = itemsToProcess[i];
                                    // copy from outlook: newid != NULL
                                    // copy from folder: newid == NULL, target folder is different to source folder
                                    if (okItems.ContainsKey(item))
                                    {
                                        // Connector-driven mode: the Outlook item is moved, or
                                        // copied and the copy moved, to the target folder.
                                        if (outlook)
                                        {
                                            /// Use Outlook -  
                                            /// This does the same as below - using OOM
                                            /// Copy is stored as local copy, and moved in Outlook - to the target folder (does not generate another API call).
                                            /// We have to rename Subject and add the "origEntryId" prop. (Obtained from copy).
                                            using (var oItem = new OutlookItem(item.EntryID))
                                            {
                                                if (oItem.OOMItem != null)
                                                {
                                                    if (move)
                                                    {
                                                        // The item and the target folder id are pushed to
                                                        // the item manager's ignored entry ids before the
                                                        // Outlook move; the database location is updated
                                                        // through the batch.
                                                        m_itemManager.PushIgnoredEntryId(
                                                       new ExpirableItem(item, targetFolder.EntryID));
                                                        oItem.Move(targetFolder);
                                                        fastUpdateItemAfterMove.Add(item);
                                                    }
                                                    else // copy
                                                    {
                                                        OutlookItem oItem2 = null;
                                                        try
                                                        {
                                                            // A failing copy is logged and skipped, so the rest
                                                            // of the batch still runs.
                                                            oItem2 = new OutlookItem(oItem.Copy());
                                                            // The copy's origEntryId is set to its own entry id,
                                                            // and CheckCopyOOM treats an origEntryId equal to
                                                            // the item's own id as no copy, so this copy is not
                                                            // detected again as a local copy. The database item
                                                            // then takes the copy's entry id and is added to the
                                                            // target folder.
                                                            oItem2.Move(targetFolder);
                                                            // fast copy -> mark as valid item immediately
                                                            m_itemManager.SetStringPropOOM(oItem2, "origEntryId",
                                                                oItem2.EntryID);
                                                            
                                                            m_itemManager.UpdateItemFeaturesOOM(item, oItem2, false);
                                                            item.EntryID = oItem2.EntryID;
                                                            m_database.AddItem(dbFolder, item);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Logger.Instance.WriteLog(LogLevel.Error, string.Format("Item copy: {0}", ex.Message));
                                                        }
                                                        if (oItem2 != null)
                                                        {
                                                            oItem2.Dispose();
                                                        }
                                                        oItem2 = null;
                                                    }
                                                }
                                            }
                                        }
                                        else // copy from newid
                                        {
                                            // we have access to the new id, in public folders it is the new id
                                            // 1. move item to the right folder
                                            // update item entry id and push the entry id to ignored list
                                            // add item into the database
                                            
                                            string newid = itemsToProcessNewids[i];
                                            // Outlook already made the copy, so the item now
                                            // stands for newid. A move only updates the database
                                            // location; a copy adds a database record, sets
                                            // origEntryId and pushes the ignored entry id with the
                                            // target folder.
                                            item.EntryID = newid;
                                            if (move)
                                            {
                                                fastUpdateItemAfterMove.Add(item);
                                            }
                                            else
                                            {
                                                using (var oItem = new OutlookItem(newid))
                                                {
                                                    if (oItem.OOMItem != null)
                                                    {
                                                        // fast copy scenario
                                                        // the new entry id is already known, the item is added into the database
                                                        // and marked immediately, so it does not depend on the OOM event
                                                        // arriving in time to be recognized as an Zaltavex item
                                                        m_database.AddItem(dbFolder, item);
                                                        m_itemManager.SetStringPropOOM(oItem, "origEntryId", oItem.EntryID);
                                                        m_itemManager.PushIgnoredEntryId(
                                                            new ExpirableItem(item, dbFolder.OutlookId));
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                    else
                                    {
                                        // Not confirmed by the server: handled the same way as an
                                        // item the database does not know.
                                        doPhysical.Add(item.EntryID);
                                    }
                                }
                                fastUpdateItemAfterMove.Flush();
                            }
                        }
                        else
                        {
                            doPhysical.AddRange(origids);
                        }
                        // Every id in doPhysical is first reported to nothandleduids when that
                        // list is given. Items no longer in Outlook are skipped, as are stubs
                        // whose fullyDownloaded property exists and is false. Only in
                        // connector-driven mode is the Outlook move or copy then performed, with
                        // errors logged per item.
                        if (doPhysical.Count > 0)
                        {
                            var doPhysicalItems = new List<Item>();
                            foreach (var entryId in doPhysical)
                            {
                                nothandleduids?.Add(entryId);
                                using (var oItem = new OutlookItem(entryId))
                                {
                                    if (oItem.OOMItem == null) // item is not valid anymore
                                    continue;
                                    if (m_itemManager.GetBoolPropOOM(oItem, "fullyDownloaded", out var fullyDownloaded)
                                            && !fullyDownloaded)
                                        continue; // thats a pointer to validate item and not item itself, skip it
                                    if (outlook)
                                    {
                                        try
                                        {
                                            if (move)
                                            {
                                                oItem.Move(targetFolder);
                                            }
                                            else // copy
                                            {
                                                using (
                                                    var oItem2 = new OutlookItem(oItem.Copy())
                                                    )
                                                {
                                                    {
                                                        oItem2.Move(targetFolder);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Instance.WriteLog(LogLevel.Error, string.Format("DoPhysical: {0}", ex.Message));
                                        }
                                    }
                                }
                            }
                        }
                        // One message covers all read-only items, with the singular text when
                        // there was exactly one.
                        if (readOnlyItems > 0)
                        {
                            m_loader.ShowMessageBox(Localizer.Instance.GetText("READONLY_CANNOT_MOVE_CAPTION"),
                                readOnlyItems == 1 ? Localizer.Instance.GetText("READONLY_CANNOT_MOVE_TEXT_SINGLE")
                                : Localizer.Instance.GetText("READONLY_CANNOT_MOVE_TEXT"));
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including the return for an unknown database folder, so
                    // the COM folder is always released.
                    if (targetFolder != null)
                    {
                        if (Marshal.IsComObject(targetFolder)) Marshal.ReleaseComObject(targetFolder);
                        targetFolder = null;
                    }
                }
            }
        }

        /// <summary>
        /// Move in move stay folder, this is as item was deleted from local
        /// and added in the stay folder.
        /// </summary>
        /// <param name="localMovedOutHash"></param>
        private void CleanLocalMovedOutHash(Dictionary<string, Tuple<Item, Folder>> localMovedOutHash)
        {
            CleanLocalMovedOutHash(localMovedOutHash, f => true);
        }

        /// <summary>
        /// Drops the database record of each matching moved-out item and removes it from the
        /// buffer; the Outlook item stays where the user moved it. Entries that do not match stay
        /// in the buffer and are still sent to the server.
        /// </summary>
        private void CleanLocalMovedOutHash(Dictionary<string, Tuple<Item, Folder>> localMovedOutHash, Func<Item, bool> condition)
        {
            List<string> removeHashes = new List<string>();
            foreach (var pair in localMovedOutHash)
            {
                var item = pair.Value.Item1;
                if (condition(item))
                {
                    m_database.DeleteItem(item);
                    removeHashes.Add(pair.Key);
                }
            }

            CleanDictionary(localMovedOutHash, removeHashes);
        }

        /// <summary>
        /// Clean local flags changed hash - set changed in server
        /// </summary>
        /// <param name="localFlagChangedHash"></param>
        private void CleanLocalFlagChangedHash(Dictionary<string, Tuple<Item, Item.Flags>> localFlagChangedHash)
        {
            CleanLocalFlagChangedHash(localFlagChangedHash, f => true);
        }

        /// <summary>
        /// A matching entry leaves the buffer only after its database record was deleted; the
        /// Outlook item is then deleted too, so a later fetch brings back the server copy. An entry
        /// whose database delete fails stays in the buffer and its flags are still sent.
        /// </summary>
        private void CleanLocalFlagChangedHash(Dictionary<string, Tuple<Item, Item.Flags>> localFlagChangedHash, Func<Item, bool> condition)
        {
            var removeHashes = new List<string>();
            foreach (var pair in localFlagChangedHash)
            {
                Item item = pair.Value.Item1;
                if (condition(item) && m_database.DeleteItem(item))
                {
                    m_itemManager.DeleteItem(item);
                    removeHashes.Add(pair.Key);
                }
            }

            CleanDictionary(localFlagChangedHash, removeHashes);
        }

        /// <summary>
        /// Clears the whole dictionary when every key is to be removed, else removes key by key.
        /// The keys come from enumerating the same dictionary, so they are distinct and present.
        /// Example: 5 entries and 5 keys lead to Clear; 5 entries and 2 keys lead to two Remove
        /// calls.
        /// </summary>
        private void CleanDictionary(IDictionary dict, List<string> keys)
        {
            if (dict.Count == keys.Count)
            {
                dict.Clear();
            }
            else
            {
                foreach (string index in keys)
                {
                    dict.Remove(index);
                }
            }
        }

        /// <summary>
        /// Runs action on each entry that matches condition and removes the entry only when action
        /// returns true. All removals happen after the loop, so the enumeration stays valid.
        /// </summary>
        private void CleanDictionaryHash(Dictionary<string, Item> dictionaryHash, Func<Item, bool> condition, Func<string, Item, bool> action)
        {
            List<string> removeHashes = new List<string>();
            foreach (var pair in dictionaryHash)
            {
                Item item = pair.Value;
                if (condition(item))
                {
                    if (action(pair.Key, item))
                    {
                        removeHashes.Add(pair.Key);
                    }
                }
            }

            CleanDictionary(dictionaryHash, removeHashes);
        }

        private void CleanLocalDeletedHash(Dictionary<string, Item> localDeletedHash)
        {
            CleanLocalDeletedHash(localDeletedHash, f => true);
        }

        /// <summary>
        /// Local deletes: only the database record is removed, since the Outlook item is already
        /// gone.
        /// </summary>
        private void CleanLocalDeletedHash(Dictionary<string, Item> localDeletedHash, Func<Item, bool> condition)
        {
            CleanDictionaryHash(localDeletedHash, condition, (key, item) =>
            {
                return m_database.DeleteItem(item);
            });
        }

        /// <summary>
        /// Clean local moved in hash - move it back to original
        /// folder (copied earlier to this folder using internal
        /// copy operation)
        /// </summary>
        /// <param name="localMovedInHash"></param>
        private void CleanLocalMovedInHash(Dictionary<string, Item> localMovedInHash)
        {
            CleanLocalMovedInHash(localMovedInHash, f => true);
        }

        /// <summary>
        /// Moves each matching item back to the folder its database record names as parent.
        /// </summary>
        private void CleanLocalMovedInHash(Dictionary<string, Item> localMovedInHash, Func<Item, bool> condition)
        {
            CleanDictionaryHash(localMovedInHash, condition, (key, item) =>
            {
                var folder = item.ParentFolder.OutlookId;
                return m_itemManager.MoveItem(item, folder);
            });
        }

        /// <summary>
        /// Clean local copied in hash - delete each copied item
        /// </summary>
        /// <param name="localCopiedInHash"></param>
        private void CleanLocalCopiedInHash(Dictionary<string, Item> localCopiedInHash)
        {
            CleanLocalCopiedInHash(localCopiedInHash, f => true);
        }

        /// <summary>
        /// Deletes the copy from Outlook by its own entry id, the key, not the original item held
        /// as the value.
        /// </summary>
        private void CleanLocalCopiedInHash(Dictionary<string, Item> localCopiedInHash, Func<Item, bool> condition)
        {
            CleanDictionaryHash(localCopiedInHash, condition, (key, item) => m_itemManager.DeleteItem(key));
        }

        /// <summary>
        /// Clean local added hash - delete each added item
        /// </summary>
        /// <param name="localAddedHash"></param>
        private void CleanLocalAddedHash(Dictionary<string, Item> localAddedHash)
        {
            CleanLocalAddedHash(localAddedHash, f => true);
        }

        /// <summary>
        /// Deletes each added item from Outlook by key. Values may be null; the public-folder
        /// condition i != null &amp;&amp; i.IsReadOnly is false for them, so such entries stay in
        /// the buffer.
        /// </summary>
        private void CleanLocalAddedHash(Dictionary<string, Item> localAddedHash, Func<Item, bool> condition)
        {
            CleanDictionaryHash(localAddedHash, condition, (key, item) => m_itemManager.DeleteItem(key));
        }

        /// <summary>
        /// Clean local content changed hash - when event pops up, we are only 
        /// able to get notify about everything (e.g. move, content change, copy, delete, add)
        /// therefore what is not in the events, we drop and change indirectly.
        /// </summary>
        /// <param name="localContentChangedHash">List of items, which we want bye bye</param>
        private void CleanLocalContentChangedHash(Dictionary<string, Item> localContentChangedHash)
        {
            CleanLocalContentChangedHash(localContentChangedHash, f => true);
        }

        /// <summary>
        /// Deletes the database record first and the Outlook item only if that worked; a failed
        /// database delete keeps the entry in the buffer.
        /// </summary>
        private void CleanLocalContentChangedHash(Dictionary<string, Item> localContentChangedHash, Func<Item, bool> condition)
        {
            CleanDictionaryHash(localContentChangedHash, condition, (key, item) =>
            {
                var ret = m_database.DeleteItem(item);
                if (ret)
                {
                    m_itemManager.DeleteItem(item);
                }
                return ret;
            });
        }

        /// <summary>
        /// Outlook first, database second: the database record is removed only when the Outlook
        /// delete reported success. Any exception is logged and not passed on.
        /// </summary>
        public void DeleteItem(Item item)
        {
            try
            {
                if (m_itemManager.DeleteItem(item))
                {
                    m_database.DeleteItem(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(LogLevel.Error,
                    string.Format("Unable to delete item, because {0}", ex.Message));
            }
        }

        /// <summary>
        /// Full always and Headers or unknown modes never take the body; Custom compares the
        /// expected size with the snapshot threshold. Example: threshold 50000 and size 50000 give
        /// true, size 50001 gives false.
        /// </summary>
        private bool ShouldDoFullDownload(int size)
        {
            switch (m_currentDownloadThresholdSettings)
            {
                case ConnectorSettings.ThresholdSettings.Full:
                    return true;
                case ConnectorSettings.ThresholdSettings.Custom:
                    return size <= m_currentMessageSyncThreshold;
                case ConnectorSettings.ThresholdSettings.Headers:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Limit passed as KOUK to FetchFast. It reads MessageSyncThreshold from the live settings,
        /// not from the snapshot. Custom with 0 becomes 1, Full is 100000000000, Headers and
        /// unknown modes give 1; GetRemoteChangesList uses 1e11 instead for Files folders set to
        /// download fully.
        /// </summary>
        private long GetKOUKLimit()
        {
            long ret = 0;
            switch (m_currentDownloadThresholdSettings)
            {
                case ConnectorSettings.ThresholdSettings.Custom:
                    ret = ConnectorSettings.Instance.MessageSyncThreshold;
                    if (ret == 0)
                    {
                        ret = 1;
                    }
                    break;
                case ConnectorSettings.ThresholdSettings.Full:
                    ret = 100000000000;
                    break;
                case ConnectorSettings.ThresholdSettings.Headers:
                    ret = 1;
                    break;
                default:
                    ret = 1;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Copies both download settings into fields; called at the start of each folder sync,
        /// before any decision uses them.
        /// </summary>
        private void RememberDownloadThresholds()
        {
            m_currentMessageSyncThreshold = ConnectorSettings.Instance.MessageSyncThreshold;
            m_currentDownloadThresholdSettings = ConnectorSettings.Instance.DownloadThresholdSettings;
        }

        /// <summary>
        /// Completion path for async items. A non-empty entry id is first reported to the property
        /// sync list. Then the folder's task is updated, and a failure marks it unless the message
        /// was already deleted. When the task reports complete, the folder is unregistered, the
        /// waiting exclusive folder and a repeat run are enqueued and the marker is cleared.
        /// </summary>
        private bool ItemDone(Item item, bool success, ItemSyncTaskFailureCode reason)
        {
            ItemSyncTask task = null;
            var folder = item.ParentFolder.OutlookId;
            var res = false;
            if (!string.IsNullOrEmpty(item.EntryID))
            {
                if (success)
                {
                    m_propertySyncTask.ItemCompleted(item.EntryID);
                }
                else
                {
                    m_propertySyncTask.ItemFailed(item.EntryID, reason);
                }
            }

            if (m_syncInProgress.TryGetValue(folder, out task))
            {
                if (!success && reason != ItemSyncTaskFailureCode.MessageAlreadyDeleted)
                {
                    task.SetFailure(reason);
                }
                bool completed;
                // completed is set by the task; the value returned to the caller is the task's own
                // result for this item.
                res = task.ItemCompleted(item, out completed);
                if (completed)
                {
                    m_syncInProgress.Remove(folder);
                    if (!string.IsNullOrEmpty(task.AnotherFolder))
                    {
                        m_syncerCore.EnqueueRequest(new ItemSynchronization(task.AnotherFolder));
                    }
                    if (task.MoreItems)
                    {
                        m_syncerCore.EnqueueRequest(new ItemSynchronization(folder));
                    }
                    lock (m_locker)
                    {
                        m_mutuallyExclusiveSyncInProgress = "";
                    }
                }
            }
            else
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Resolves a database item missing from this folder. Still in Outlook in a folder the
        /// database knows: a move out. In an unknown other folder: a delete if fully downloaded,
        /// else the method returns false. Gone from Outlook: a delete. movedFolder caches the last
        /// folder looked up between calls.
        /// </summary>
        private bool CheckDeleteOOM(Folder folder, Item item,
            Dictionary<string, Tuple<Item, Folder>> localMovedOutHash,
            Dictionary<string, Item> localDeletedHash, ref Folder movedFolder)
        {
            bool safeDelete = true;
            OutlookItem oItem = new OutlookItem(item.EntryID);
            if (oItem.OOMItem != null)
            {
                // item was removed from parent folder but still exists (moved to another folder)
                // if the parent folder cannot be obtained, the item is skipped
                if (oItem.Parent != null)
                {
                    // Looked up only when the parent differs from the cached folder, so
                    // consecutive items moved to the same folder reuse one lookup.
                    if (movedFolder == null || movedFolder.OutlookId != oItem.Parent.EntryID)
                    {
                        movedFolder = m_database.GetFolder(oItem.Parent.EntryID);
                    }

                    if (movedFolder != null)
                    {
                        if (!SafeDictionaryAdd(localMovedOutHash, item.EntryID, new Tuple<Item, Folder>(item, movedFolder)))
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                string.Format("CheckDelete, failure of localMovedOutHash, key already exists"));
                        }
                    }
                    else if (!(folder.OutlookId == oItem.Parent.EntryID))
                    {
                        ///We don't know if the mail passed a borded betwen the Zaltavex folder and non Zaltavex folder
                        ///if there is some, then we can forget about copy-handler
                        ///2 cases:
                        ///1. mail gone to some non synced folder - how to identify
                        ///2. mail gone to some synced folder, which is not next to current ItemSync operation folder
                        if (item.FullyDownloaded)
                        {
                            if (!SafeDictionaryAdd(localDeletedHash, item.EntryID, item))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                    string.Format("CheckDelete, failure of localDeletedHash when item is fully downloaded, key already exists"));
                            }
                        }
                        else
                        {
                            // A not fully downloaded item may have gone to a folder the connector
                            // does not sync, so it is not deleted on the server;
                            // GetLocalChangeslist then stops and schedules a folder sync instead.
                            safeDelete = false;
                        }
                    }
                }
            }
            else
            {
                if (!SafeDictionaryAdd(localDeletedHash, item.EntryID, item))
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                        string.Format("CheckDelete, failure of localDeletedHash, key already exists"));
                }
            }

            if (oItem.OOMItem != null)
            {
                oItem.Dispose();
                oItem = null;
            }
            return safeDelete;
        }

        /// <summary>
        /// Decides whether a new Outlook item is a copy of a known item. Its origEntryId property
        /// names the source; when that differs from the item's own id and points to a database item
        /// in a folder of the same groupware kind, the entry goes to the copy buffer with the
        /// original as value. Contacts and all other cases become adds with a null value.
        /// </summary>
        private void CheckCopyOOM(Folder folder, string entryId, Dictionary<string, Item> localCopiedInHash, Dictionary<string, Item> localAddedHash)
        {
            PerformanceTimer pt = new PerformanceTimer("Check copy");
            Item originalItem = null;

            var eItem = ZaltaVex.Session.GetItemByEntryID(entryId);
            if (eItem != null && folder.DefaultFolderType != DefaultFolderType.Contact)
            {
                Logger.Instance.WriteLog(string.Format("CheckCopy: {0}", eItem.MsgClass));
                pt.Reset();
                // The null-conditional yields null when the property is missing, so such items
                // become adds. Example: origEntryId E1 found in a mail folder while syncing a mail
                // folder is a copy; found in a calendar folder it is an add.
                var origEntryId = eItem.Property.GetUserProperty("origEntryId")?.ToString(); 
                if (!string.IsNullOrEmpty(origEntryId) && origEntryId != eItem.EntryID)
                {
                    pt.DoPerformanceLog("OOM Property find");
                    pt.Reset();
                    originalItem = m_database.GetItemGlobal(origEntryId);
                    pt.DoPerformanceLog("Database get item global");
                }
            }

            if (originalItem != null && originalItem.ParentFolder.IsGroupware == folder.IsGroupware)
            {
                if (!SafeDictionaryAdd(localCopiedInHash, entryId, originalItem))
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                        string.Format("CheckCopy, failure of localCopiedInHash, when we have the original, key already exists"));
                }
            }
            else
            {
                if (!SafeDictionaryAdd(localAddedHash, entryId, null))
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                        string.Format("CheckCopy, failure of localAddedHash, key already exists"));
                }
            }
            if (eItem != null)
            {
                eItem.Release();
                eItem = null;
            }
        }

        /// <summary>
        /// Sorts a known item into the content-changed or flag-changed buffer. Content is checked
        /// only for drafts and non-Files groupware: in quick mode a matching stored size skips the
        /// checksum, otherwise the checksum is compared with the stored hash. A content change
        /// skips the flag check, and flags are checked only outside groupware.
        /// </summary>
        private void CheckChangeOOM(
            Item item, Dictionary<string, Item> localContentChangedHash,
            Dictionary<string, Tuple<Item, Item.Flags>> localFlagChangedHash,
            bool quickCheck)
        {
            bool hadChanged = false;
            long flags;

            var oItem = new OutlookItem(item.EntryID);
            if (oItem.OOMItem != null)
            {
                int size = oItem.Size;
                var entryId = oItem.EntryID;
                var categories = oItem.Categories;
                var modifDate = oItem.LastModificationTime;

                if (!string.IsNullOrEmpty(entryId))
                {
                    Logger.Instance.WriteLog(string.Format("Checking - quick={1} Entry={0}, ", entryId, quickCheck));
                    bool continueCheck = false; // Sets to true when something has been detected

                    if (item.ParentFolder.IsDrafts || (item.ParentFolder.IsGroupware && item.ParentFolder.DefaultFolderType != DefaultFolderType.Files))
                    {
                        // changes in writable content may happen only in groupware or drafts
                        var quickMatch = false;
                        // Quick mode is chosen by GetLocalChangeslist for more than 20 candidates:
                        // 21 candidates compare sizes first, 20 candidates compute a checksum for
                        // each.
                        if (quickCheck)
                        {
                            quickMatch = (item.ContentSize == size);
                            if (!quickMatch)
                            {
                                Logger.Instance.WriteLog("different size");
                            }
                        }
                        else
                        {
                            quickMatch = false; // execute (mark non match) - to avoid execution only if the event has registered the appropriate
                            // file size and modtime
                        }

                        if (!quickMatch)
                        {
                            if (m_itemManager.GetItemChecksum(oItem) != item.ContentHash)
                            {
                                Logger.Instance.WriteLog("Item has different hash, records do not match");
                                if (!SafeDictionaryAdd(localContentChangedHash, entryId, item))
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                        string.Format("CheckChange, failure of localContentChangedHash, key already exists"));
                                }
                                continueCheck = true; //Cont. checking because of move
                            }
                        }
                    }
                    // Outlook categories are stored on the item as OutlookTags first, empty when
                    // Outlook has none. A flag change is either a different flag number or
                    // CreatedTagsHash differing from DBTagsHash.
                    if (!continueCheck && !item.ParentFolder.IsGroupware)
                    {
                        flags = m_itemManager.GetItemFlag(oItem);
                        if (!string.IsNullOrEmpty(categories))
                        {
                            item.OutlookTags = categories;
                        }
                        else
                        {
                            item.OutlookTags = "";
                        }

                        if (flags != item.FlagsNum || item.CreatedTagsHash != item.DBTagsHash)
                        {
                            Logger.Instance.WriteLog("Item has different flags");
                            hadChanged = true;
                            Tuple<Item, Item.Flags> newVal = new Tuple<Item, Item.Flags>(item, (Item.Flags)flags);
                            if (!SafeDictionaryAdd(localFlagChangedHash, entryId, newVal))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                    string.Format("CheckChange, failure of localFlagChangedHash, key already exists"));
                            }

                        }
                    }

                    // hadChanged only records flag changes; whenever none was found, the stored
                    // modification time is set to Outlook's, which the slow-path time comparisons
                    // use later.
                    if (!hadChanged)
                    {
                        Logger.Instance.WriteLog("Item has same flags");
                        m_database.UpdateItemLastModificationTime(item, modifDate);
                    }

                    if (oItem != null)
                    {
                        oItem.Dispose();
                        oItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every event key with its value to the debug log; nothing is written for a null or
        /// empty map.
        /// </summary>
        private void LogEvents(Dictionary<string, bool> events, string name)
        {
            if (events != null && events.Count > 0)
            {
                foreach (var keyvalue in events)
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("{0}: {1}, {2}", name, keyvalue.Key, keyvalue.Value));
                }
            }
        }

        private void LogEvents(Dictionary<string, string> events, string name)
        {
            if (events != null && events.Count > 0)
            {
                foreach (var keyvalue in events)
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("{0}: {1}, {2}", name, keyvalue.Key, keyvalue.Value));
                }
            }
        }

        /// <summary>
        /// Apply limits by windows XP, (not by Outlook, because Outlook skips the messages in this limit)
        /// </summary>
        /// <param name="hashTable"></param>
        /// <returns></returns>
        private bool ApplyWindowsSizeToLocalChanges(Dictionary<string, Item> hashTable, int limit)
        {
            // Keeps the first limit keys in enumeration order and removes the rest; returns true
            // when nothing had to be removed. Example: 250 entries with limit 200 remove the keys
            // at positions 200 to 249 and return false.
            int size = hashTable.Count;
            if (size <= limit) return true;

            List<string> keys = new List<string>();
            foreach (var part in hashTable.Keys)
            {
                keys.Add(part);
            }
            for (int i = limit; i < size; i++)
            {
                hashTable.Remove(keys[i]);
            }
            return false;
        }

        private bool ApplyWindowsSizeToLocalChanges(Dictionary<string, Tuple<Item, Folder>> hashTable, int limit)
        {
            int size = hashTable.Count;
            if (size <= limit) return true;

            List<string> keys = new List<string>();
            foreach (var part in hashTable.Keys)
            {
                keys.Add(part);
            }
            for (int i = limit; i < size; i++)
            {
                hashTable.Remove(keys[i]);
            }
            return false;
        }

        private bool ApplyWindowsSizeToLocalChanges(Dictionary<string, Tuple<Item, Item.Flags>> hashTable, int limit)
        {
            int size = hashTable.Count;
            if (size <= limit) return true;

            List<string> keys = new List<string>();
            foreach (var part in hashTable.Keys)
            {
                keys.Add(part);
            }
            for (int i = limit; i < size; i++)
            {
                hashTable.Remove(keys[i]);
            }
            return false;
        }

        /// <summary>
        /// Trims each local buffer to its own limit; &amp;= does not short-circuit, so every buffer
        /// is trimmed and the result is true only if all of them fit.
        /// </summary>
        private bool ApplyWindowSizeToLocalChanges(Dictionary<string, Item> addedHash,
            Dictionary<string, Item> changedHash, Dictionary<string, Item> deletedHash,
            Dictionary<string, Item> copiedInHash, Dictionary<string, Item> movedInHash,
            Dictionary<string, Tuple<Item, Folder>> movedOutHash, Dictionary<string, Tuple<Item, Item.Flags>> flagChangedHash)
        {
            int addedHashLimit = 100;
            int changedHashLimit = 100;
            int deletedHashLimit = 200;
            int copiedInHashLimit = 200;
            int movedInHashLimit = 200;
            int movedOutHashLimit = 200;
            int flagChangedHashLimit = 200;
            bool answer = ApplyWindowsSizeToLocalChanges(addedHash, addedHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(changedHash, changedHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(deletedHash, deletedHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(copiedInHash, copiedInHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(movedInHash, movedInHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(movedOutHash, movedOutHashLimit);
            answer &= ApplyWindowsSizeToLocalChanges(flagChangedHash, flagChangedHashLimit);

            return answer;
        }

        /// <summary>
        /// Fills the local change buffers for one folder. A fast path works from the folder events
        /// recorded in the database; a slow path compares every Outlook item with every database
        /// item of the folder. Both then check the candidates for content and flag changes, copies
        /// and deletes. Returns false when the Outlook folder is missing, its items cannot be
        /// listed, or a delete may be a move to an unsynced folder.
        /// </summary>
        private bool GetLocalChangeslist(Folder folder,
            Dictionary<string, Item> localDeletedHash,
            Dictionary<string, Tuple<Item, Folder>> localMovedOutHash,
            Dictionary<string, Tuple<Item, Item.Flags>> localFlagChangedHash,
            Dictionary<string, Item> localContentChangedHash,
            Dictionary<string, Item> localAddedHash, Dictionary<string, Item> localMovedInHash,
            Dictionary<string, Item> localCopiedInHash, out DateTime maxModificationTime, out long maxEventId,
            ItemSync.SynchronizationType forceFull, IProgress progress)
        {
            bool retVal = true;
            localDeletedHash.Clear();
            localMovedOutHash.Clear();
            localFlagChangedHash.Clear();
            localContentChangedHash.Clear();
            localAddedHash.Clear();
            localMovedInHash.Clear();

            PerformanceTimer pt = new PerformanceTimer("Getting local changes");

            // Starts at DateTime(0); the slow path raises it to the newest Outlook modification
            // time, and the fast path sets it to the current time.
            maxModificationTime = new DateTime(0);
            maxEventId = 0;

            Folder movedFolder = null;

            var mapiFolder = m_folderManagerOOM.FindFolder(folder);

            pt.DoPerformanceLog("finding folder");
            if (mapiFolder == null)
            {
                Logger.Instance.WriteLog(
                    "Stopping itemsync-getlocalchanges - could not find outlook folder ");
                retVal = false;
            }
            else
            {
                var olItemsCount = mapiFolder.Items.Count;

                List<Item> candidatesForCheckingSuggestedChanges = new List<Item>();
                List<string> candidatesForCheckingSuggestedCopied = new List<string>();
                List<Item> candidatesForCheckingSuggestedDelete = new List<Item>();

                // get the events first
                var addEvents = new Dictionary<string, bool>();
                var changeEvents = new Dictionary<string, bool>();
                var deleteEvents = new Dictionary<string, bool>();
                var copyInEvents = new Dictionary<string, bool>();
                var moveInEvents = new Dictionary<string, string>();
                var moveOutEvents = new Dictionary<string, string>();
                var title = Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES");

                title += @" {0}";
                if (progress != null)
                {
                    progress.SetCaption(string.Format(title,
                        Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_EVENTS")));
                }
                // Reads the recorded add, change, delete, copy-in, move-in and move-out events of
                // the folder; maxEventId receives the highest event id read.
                m_database.GetFolderEvents(folder, addEvents, changeEvents, deleteEvents, copyInEvents, moveInEvents, moveOutEvents, out maxEventId);

                #region Events logging

                Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                         string.Format(
                                             "addEvents:{0}, changeEvents:{1}, deleteEvents:{2}, copiedInEvents:{3}, movedInEvents:{4}, moverOutEvents:{5}",
                                             addEvents.Count, changeEvents.Count, deleteEvents.Count, copyInEvents.Count, moveInEvents.Count, moveOutEvents.Count));

                LogEvents(addEvents, "addEvents");
                LogEvents(changeEvents, "changeEvents");
                LogEvents(deleteEvents, "deleteEvents");
                LogEvents(copyInEvents, "copiedInEvents");
                LogEvents(moveInEvents, "movedInEvents");
                LogEvents(moveOutEvents, "movedOutEvents");

                #endregion

                // The fast path needs no pending slow sync, a NormalSync and more Outlook items
                // than FullSyncThreshold. Example: threshold 1000 and a folder of 1500 items use
                // the events only; 800 items, or a FullSync, use the full comparison.
                if (!SynchronizationDriver.Instance.NextSyncIsSlowSync
                    && olItemsCount > ConnectorSettings.Instance.FullSyncThreshold
                    && mapiFolder.Items.Count
                    > ConnectorSettings.Instance.FullSyncThreshold
                    && forceFull == SynchronizationType.NormalSync)
                {
                    // fast sync
                    Logger.Instance.WriteLog(
                        string.Format(
                            "[Event based sync] Fast synchronization, because there are more items in the folder [InFolder:{0}>Threshold:{1}]",
                            olItemsCount,
                            ConnectorSettings.Instance.FullSyncThreshold));

                    maxModificationTime = DateTime.Now;
                    // extract only changed entry id's from OL
                    var entryList = new List<string>();
                    entryList.AddRange(addEvents.Keys);
                    entryList.AddRange(changeEvents.Keys);
                    entryList.AddRange(deleteEvents.Keys);
                    entryList.AddRange(copyInEvents.Keys);
                    entryList.AddRange(moveInEvents.Keys);
                    entryList.AddRange(moveOutEvents.Keys);

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Entrylist size: {0}", entryList.Count));

                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_DB_GLOBAL")));
                    }

                    // Database items are looked up across all folders, so an entry id recorded in
                    // another folder reveals a move in.
                    List<Item> dbItems = m_database.GetItemsGlobal(entryList);
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Database lookup: {0}", dbItems.Count));

                    var dbHash = new Dictionary<string, Item>();
                    foreach (var dbItem in dbItems)
                    {
                        try
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding items, found in database, to the list - dbHash.Add({0})", dbItem.EntryID));
                            // Dictionary.Add throws on a duplicate entry id; the exception is
                            // logged and the first record is kept.
                            dbHash.Add(dbItem.EntryID, dbItem);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteException("Unable to add item hash", ex);
                        }
                    }
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Found items in database - dbHash count={0}", dbHash.Count));
                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_OL")));
                    }
                    Dictionary<string, Tuple<bool, DateTime, DateTime>> olHash = null;
                    try
                    {
                        // Above 10000 event entry ids the whole folder is listed at once instead
                        // of looking up each id. Each value holds a flag compared with !IsSeen,
                        // the modification time, and a date used by the sync-period checks.
                        if (entryList.Count > 10000)
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Entry list count exceeded 10000, getting all items in the folder"));
                            olHash = m_itemManager.GetHashOfExistingItemsOOM(mapiFolder);
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Getting hash of existing items (only items where we have some events)"));
                            olHash = m_itemManager.GetHashOfExistingItems2OOM(mapiFolder, entryList);
                        }
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Items found in Outlook - olHash size {0}", olHash.Count));
                        foreach (KeyValuePair<string, Tuple<bool, DateTime, DateTime>> pair in olHash)
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item: {0}", pair.Key));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to serious exception " + e.Message + e.StackTrace);
                        retVal = false;
                        // A failure to list Outlook items makes the whole local change list fail,
                        // so SyncItems marks the task and sends nothing.
                        goto ENDOFTHISFUNCTION;
                    }

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog(
                            "Stopping itemsync-getlocalchanges due to Outlook stop");
                        // An abort keeps retVal true; SyncItems tests IsAborting itself right
                        // after this method returns.
                        goto ENDOFTHISFUNCTION;
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Added events processing"));
                    // An add event counts only if Outlook still has the item, since it may have
                    // been added and removed again. A known item in this folder with a newer
                    // Outlook time becomes a change event; one recorded in another folder is a
                    // move in; an unknown one is checked as a possible copy.
                    foreach (var added in addEvents)
                    {
                        Tuple<bool, DateTime, DateTime> olEntryProps;
                        //  they may be removed and re-added several times within 10sec event span
                        if (olHash.TryGetValue(added.Key, out olEntryProps))
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} found in outlook hash array", added.Key));

                            Item item = null;
                            if (dbHash.TryGetValue(added.Key, out item))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Folder location {0} == {1}, (UID: {2})", item.ParentFolder.OutlookId, folder.OutlookId, item.Uid));
                                if (item.ParentFolder.OutlookId == folder.OutlookId)
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item is in the same folder"));
                                    if (olEntryProps.Item2 > item.LastModificationTime)
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("And has been changed"));
                                        if (!SafeDictionaryAdd(changeEvents, added.Key, true))
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                                string.Format("GetLocalChangesList, failure of changeEvents, key already exists"));
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} is in different folder", added.Key));
                                    if (!SafeDictionaryAdd(localMovedInHash, added.Key, item))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetLocalChangesList, failure of localMovedInHash, key already exists"));
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} must be closely checked", added.Key));
                                candidatesForCheckingSuggestedCopied.Add(added.Key);
                            }
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} not found in the outlook hash array", added.Key));
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Moved in events processing"));
                    // A move-in of a known item recorded elsewhere is a move in; an unknown one is
                    // an add with a null value; a known item already recorded in this folder is
                    // left alone.
                    foreach (var moveIn in moveInEvents)
                    {
                        Tuple<bool, DateTime, DateTime> olEntryProps;
                        if (olHash.TryGetValue(moveIn.Key, out olEntryProps))
                        {
                            Item item = null;
                            if (dbHash.TryGetValue(moveIn.Key, out item))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Folder location {0} != {1}, item {2} (UID: {3})", item.ParentFolder.OutlookId, folder.OutlookId, moveIn.Key, item.Uid));
                                if (item.ParentFolder.OutlookId != folder.OutlookId)
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} moved in", moveIn.Key));
                                    if (!SafeDictionaryAdd(localMovedInHash, moveIn.Key, item))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetLocalChangesList, failure of localMovedInHash, OutlookId mismatch, key already exists"));
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} has not been found", moveIn.Key));
                                if (!SafeDictionaryAdd(localAddedHash, moveIn.Key, null))
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                        string.Format("GetLocalChangesList, failure of localAddedHash, key already exists"));
                                }
                            }
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} not found in olHash", moveIn.Key));
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Copied in events processing"));
                    // Copy-ins are checked only when the database does not know the entry id;
                    // known ids are handled by the add and move-in passes.
                    foreach (var copyIn in copyInEvents)
                    {
                        Tuple<bool, DateTime, DateTime> olEntryProps;
                        if (olHash.TryGetValue(copyIn.Key, out olEntryProps))
                        {
                            if (!dbHash.ContainsKey(copyIn.Key))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} is suggested to be checked for copy", copyIn.Key));
                                candidatesForCheckingSuggestedCopied.Add(copyIn.Key);
                            }
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} not found in olHash", copyIn.Key));
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Changed events processing"));
                    // Includes the add events promoted above; only items present in Outlook and
                    // recorded in this folder become change candidates.
                    foreach (var change in changeEvents)
                    {
                        Tuple<bool, DateTime, DateTime> olEntryProps;
                        if (olHash.TryGetValue(change.Key, out olEntryProps))
                        {
                            Item item = null;
                            if (dbHash.TryGetValue(change.Key, out item))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Folder location {0} == {1}, (UID: {2})", item.ParentFolder.OutlookId, folder.OutlookId, item.Uid));
                                if (item.ParentFolder.OutlookId == folder.OutlookId)
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} suggested for change check", change.Key));
                                    candidatesForCheckingSuggestedChanges.Add(item);
                                }
                            }
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} not in olHash", change.Key));
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Deleted events processing"));
                    // A delete event counts only if the item is gone from Outlook and the database
                    // knows it.
                    foreach (var delete in deleteEvents)
                    {
                        if (!olHash.ContainsKey(delete.Key))
                        {
                            Item item = null;
                            if (dbHash.TryGetValue(delete.Key, out item))
                            {
                                if (!SafeDictionaryAdd(localDeletedHash, delete.Key, item))
                                {
                                    Logger.Instance.WriteLog(LogLevel.Error,
                                        string.Format("GetLocalChangesList, failure of localDeletedHash, key already exists"));
                                }
                            }
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} is still present", delete.Key));
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Moved out events processing"));
                    movedFolder = null;
                    // A move out to a folder the database knows is recorded with that folder;
                    // otherwise CheckDeleteOOM later decides between a delete and stopping the
                    // run. movedFolder caches the last folder looked up.
                    foreach (var moveOut in moveOutEvents)
                    {
                        Item item = null;
                        if (dbHash.TryGetValue(moveOut.Key, out item))
                        {
                            if (movedFolder == null || movedFolder.OutlookId != moveOut.Value)
                            {
                                movedFolder = m_database.GetFolder(moveOut.Value);
                            }

                            if (movedFolder != null)
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item {0} moved out (UID: {1})", moveOut.Key, item.Uid));
                                if (!SafeDictionaryAdd(localMovedOutHash, item.EntryID, new Tuple<Item, Folder>(item, movedFolder)))
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                        string.Format("GetLocalChangesList, failure of localMovedOutHash, moved folder is not null, key already exists"));
                                }
                            }
                            else
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Suggesting delete {0}", item.Uid));
                                candidatesForCheckingSuggestedDelete.Add(item);
                            }
                        }
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Fast synchronization ended"));
                }
                else
                {
                    Logger.Instance.WriteLog("Slow synchronization started");
                    #region SlowSync forced if the number of read messages doesn't match with the value stored
                    // The one-shot slow-sync request is consumed by this run.
                    if (SynchronizationDriver.Instance.NextSyncIsSlowSync)
                    {
                        Logger.Instance.WriteLog("Slow sync was scheduled because read/unread numbers were mismatched");
                        Zaltavex.OutlookConnectorStorage.Settings.SynchronizationDriver.Instance.NextSyncIsSlowSync = false;
                    }
                    #endregion

                    //slow sync
                    var itemsReferences = new List<string>();
                    var outOfPeriodReferences = new List<string>();
                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_DB")));
                    }
                    pt.Reset();
                    // Only this folder's database items, keyed by entry id.
                    var dbHash = m_database.GetItems(folder);
                    pt.DoPerformanceLog("getting items from database");
                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }
                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_OL")));
                    }
                    Dictionary<string, Tuple<bool, DateTime, DateTime>> olHash = null;
                    try
                    {
                        pt.Reset();
                        olHash = m_itemManager.GetHashOfExistingItemsOOM(mapiFolder);
                        pt.DoPerformanceLog("getting hash of existing items");
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchangesB due to serious exception " + e.Message + e.StackTrace);
                        retVal = false;
                        goto ENDOFTHISFUNCTION;
                    }

                    // find deleted and changed
                    foreach (KeyValuePair<string, Tuple<bool, DateTime, DateTime>> olEntryProps in olHash)
                    {
                        // Every Outlook item is visited. Not in the database, it is either out of
                        // the calendar period and deleted from Outlook after the loop, or a new
                        // reference; in the database, it may become a change candidate.
                        Item item = null;
                        if (olEntryProps.Value.Item2 > maxModificationTime)
                        {
                            maxModificationTime = olEntryProps.Value.Item2;
                        }
                        if (!dbHash.TryGetValue(olEntryProps.Key, out item))
                        {
                            // Calendar items outside the events sync period are not added to the
                            // server; they are collected here and deleted from Outlook after the
                            // loop.
                            if (folder.DefaultFolderType == DefaultFolderType.Event && 
                                !ConnectorSettings.Instance.IsEventsSyncForNDays(olEntryProps.Value.Item3)) // item out of date plan
                            {                                    
                                outOfPeriodReferences.Add(olEntryProps.Key);
                            }
                            else // found in outlook, not found in the database
                            {
                                itemsReferences.Add(olEntryProps.Key);
                            }
                        }
                        else
                        {
                            // found in outlook and found in database
                            if (folder.IsGroupware)
                            {
                                // calendar - check only modification tiem
                                var trimmedModifyTime = olEntryProps.Value.Item2;
                                // Times are compared with milliseconds removed on both sides.
                                // Example: Outlook 10:00:05.900 and database 10:00:05.100 both
                                // become 10:00:05, so the item counts as changed only if a change
                                // event names it.
                                trimmedModifyTime = trimmedModifyTime.AddMilliseconds(-olEntryProps.Value.Item2.Millisecond);
                                if (trimmedModifyTime > item.LastModificationTime.AddMilliseconds(-item.LastModificationTime.Millisecond) ||
                                    changeEvents.ContainsKey(olEntryProps.Key))
                                {
                                    candidatesForCheckingSuggestedChanges.Add(item);
                                }
                            }
                            else
                            {
                                // mail
                                if (!ConnectorSettings.Instance.IsSyncForNDays(olEntryProps.Value.Item3)) // delete item
                                {
                                    // Mail outside the sync period is removed from the database
                                    // and Outlook, and from dbHash so the missing-item pass below
                                    // does not see it.
                                    try
                                    {
                                        m_database.DeleteItem(item);
                                        m_itemManager.DeleteItem(olEntryProps.Key);
                                        dbHash.Remove(olEntryProps.Key);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Instance.WriteException("Delete Item", e);
                                    }
                                    continue; // mail out of date plan
                                }
                                // read flag only changes - check modification time, and
                                // read flag only
                                if (olEntryProps.Value.Item1 == !item.IsSeen)
                                {
                                    // Item1 equal to !IsSeen means the read state has not moved;
                                    // such an item is skipped unless Outlook's time is newer or a
                                    // change event names it.
                                    var trimmedModifyTime = olEntryProps.Value.Item2;
                                    trimmedModifyTime = trimmedModifyTime.AddMilliseconds(-olEntryProps.Value.Item2.Millisecond);
                                    if (trimmedModifyTime <= item.LastModificationTime.AddMilliseconds(-item.LastModificationTime.Millisecond) &&
                                        !changeEvents.ContainsKey(olEntryProps.Key))
                                    {
                                        continue; 
                                    }
                                }

                                candidatesForCheckingSuggestedChanges.Add(item);
                            }
                        }
                    }

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }

                    // Out-of-period calendar items are deleted from Outlook one by one; a failure
                    // is logged and the rest still go on.
                    foreach (var itemKey in outOfPeriodReferences)
                    {
                        try
                        {
                            m_itemManager.DeleteItem(itemKey);
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Item with entryId {0} has been deleted from Outlook because it is out of sync period", itemKey));
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WriteException("Delete Item", e);
                        }
                    }

                    pt.Reset();
                    // Database items missing from Outlook, within the sync period or named by a
                    // move-out event, become a delete when a delete event exists, a move out when
                    // the target folder is known, and a delete candidate otherwise.
                    foreach (KeyValuePair<string, Item> dbEntryProps in dbHash)
                    {
                        if (!olHash.ContainsKey(dbEntryProps.Key))
                        {
                            if (moveOutEvents.ContainsKey(dbEntryProps.Key) ||
                                ConnectorSettings.Instance.IsSyncForNDays(dbEntryProps.Value.CreateTime))
                            {
                                // missing local (delete or move)
                                if (deleteEvents.ContainsKey(dbEntryProps.Key))
                                {
                                    // delete event found
                                    if (!SafeDictionaryAdd(localDeletedHash, dbEntryProps.Key, dbEntryProps.Value))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetLocalChangesList, failure of localDeletedHash, deleteEvents contains this key too, key already exists"));
                                    }
                                    continue;
                                }
                                // if a move event is found, the item is moved out only
                                // when the target folder is known inside the mailbox
                                string copiedInID;
                                // A move-out event to a folder the database does not know falls to
                                // the delete candidates, like any other missing item.
                                if (moveOutEvents.TryGetValue(dbEntryProps.Key, out copiedInID))
                                {
                                    if (movedFolder == null || movedFolder.OutlookId != copiedInID)
                                    {
                                        movedFolder = m_database.GetFolder(copiedInID);
                                    }
                                    if (movedFolder != null)
                                    {
                                        // move event found
                                        if (!SafeDictionaryAdd(localMovedOutHash, dbEntryProps.Value.EntryID, new Tuple<Item, Folder>(dbEntryProps.Value, movedFolder)))
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                                string.Format("GetLocalChangesList, failure of localMovedOutHash, moved folder is not null, key already exists"));
                                        }
                                        continue;
                                    }
                                    candidatesForCheckingSuggestedDelete.Add(dbEntryProps.Value);
                                    continue;
                                }

                                candidatesForCheckingSuggestedDelete.Add(dbEntryProps.Value);
                                continue;
                            }
                        }
                        // Any record reaching this line with a creation time outside the sync
                        // period is dropped from the database, whether Outlook still has it or
                        // not.
                        if (!ConnectorSettings.Instance.IsSyncForNDays(dbEntryProps.Value.CreateTime))
                        {
                            m_database.DeleteItem(dbEntryProps.Value);
                        }
                    }
                    pt.DoPerformanceLog("search deleted");

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }

                    // search for added and not added, moved in and not moved in, copied in and not copied in
                    if (itemsReferences.Count > 0)
                    {
                        pt.Reset();
                        if (progress != null)
                        {
                            progress.SetCaption(string.Format(title,
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_GET_DB_ADD")));
                        }
                        // Global lookup of the new references: one known in another folder is a
                        // move in; an unknown one with a move-in event is an add; the rest are
                        // checked as possible copies.
                        List<Item> fetchedItems = m_database.GetItemsGlobal(itemsReferences);
                        var dbHash2 = new Dictionary<string, Item>();
                        foreach (var dbItem in fetchedItems)
                        {
                            try
                            {
                                // A duplicate entry id from the global lookup throws; the
                                // exception is logged and the first record is kept.
                                dbHash2.Add(dbItem.EntryID, dbItem);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.WriteException("Unable to add global hash", e);
                            }
                        }
                        foreach (string entryId in itemsReferences)
                        {
                            Item localItem;
                            if (dbHash2.TryGetValue(entryId, out localItem))
                            {
                                // this item has been moved in
                                if (localItem.ParentFolder.OutlookId != folder.OutlookId)
                                {
                                    // Add cannot collide here: the move-in buffer was cleared at
                                    // the start, the slow path adds nothing else to it, and each
                                    // reference is a distinct Outlook entry id.
                                    localMovedInHash.Add(entryId, localItem);
                                }
                            }
                            else
                            {
                                // not found in our cache, we may add it, or it may be
                                // a copied item - it is needed to examine
                                if (moveInEvents.ContainsKey(entryId))
                                {
                                    // moved in from an unknown place
                                    localAddedHash.Add(entryId, null);
                                }
                                else
                                {
                                    // add or copy
                                    candidatesForCheckingSuggestedCopied.Add(entryId);
                                }
                            }

                            if (IsAborting)
                            {
                                Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                                goto ENDOFTHISFUNCTION;
                            }
                        }
                        pt.DoPerformanceLog("suggested add processing");
                    }
                }
                // found items need to be closely checked
                var progressCounter = 0;

                title = Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES") + " " +
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_CHECKING_CHANGES");
                // Above 20 candidates CheckChangeOOM uses its size pre-check; the progress caption
                // is updated every 20 items.
                var quickCheckMode = candidatesForCheckingSuggestedChanges.Count > 20;
                pt.Reset();
                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Suggested check mails: {0}", candidatesForCheckingSuggestedChanges.Count));

                foreach (Item item in candidatesForCheckingSuggestedChanges)
                {
                    CheckChangeOOM(item, localContentChangedHash, localFlagChangedHash, quickCheckMode);

                    if (((++progressCounter) % 20) == 0 && progress != null)
                    {
                        progress.SetCaption(string.Format(title, progressCounter, candidatesForCheckingSuggestedChanges.Count));
                    }

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }
                }
                pt.DoPerformanceLog("suggested check change");
                progressCounter = 0;
                title = Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES") + " " +
                    Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_CHECKING_COPY");
                // CheckCopyOOM adds every candidate, as either an add or a copy. Adds found
                // earlier are kept.
                foreach (string entryId in candidatesForCheckingSuggestedCopied)
                {
                    CheckCopyOOM(folder, entryId, localCopiedInHash, localAddedHash);

                    if (((++progressCounter) % 20) == 0 && progress != null)
                    {
                        progress.SetCaption(string.Format(title, progressCounter, candidatesForCheckingSuggestedCopied.Count));
                    }

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }
                }
                pt.DoPerformanceLog("suggested check copy");
                movedFolder = null;
                progressCounter = 0;
                title = Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES") + " " +
                    Localizer.Instance.GetText("SYNC_STATUS_GETTING_LOCAL_CHANGES_CHECKING_DELETES");
                // A delete that may be a move to an unsynced folder stops the run: a folder sync
                // and a new item sync of this folder are enqueued and false is returned.
                foreach (Item item in candidatesForCheckingSuggestedDelete)
                {
                    bool safeDelete = CheckDeleteOOM(folder, item, localMovedOutHash, localDeletedHash, ref movedFolder);
                    if (!safeDelete)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to detection of move operation to non synchronized folder, instead, foldersync will be scheduled");
                        m_syncerCore.EnqueueRequest(new FolderSynchronization());
                        // full resync is not needed here, because this item will be detected as moved in another folder during folder sync
                        m_syncerCore.EnqueueRequest(new ItemSynchronization(folder.OutlookId));
                        retVal = false;
                        goto ENDOFTHISFUNCTION;
                    }

                    if (((++progressCounter) % 20) == 0 && progress != null)
                    {
                        progress.SetCaption(string.Format(title, progressCounter, candidatesForCheckingSuggestedDelete.Count));
                    }

                    if (IsAborting)
                    {
                        Logger.Instance.WriteLog("Stopping itemsync-getlocalchanges due to Outlook stop");
                        goto ENDOFTHISFUNCTION;
                    }
                }
                pt.DoPerformanceLog("missing elements");
            }

            // Reached on success, failure and abort alike; releases the COM folder before
            // returning.
            ENDOFTHISFUNCTION:

            if (mapiFolder != null)
            {
                if (Marshal.IsComObject(mapiFolder)) Marshal.ReleaseComObject(mapiFolder);
                mapiFolder = null;
            }

            if (folder.IsInbox) /// There was a big accumulation of messages  -> potential memory leak
            {
                GC.Collect();
            }

            return retVal;
        }

        /// <summary>
        /// Trims a remote change buffer to limit entries, newest InternalDate first when sortByDate
        /// is set, else in enumeration order. Returns false when entries were dropped. Example: 150
        /// adds with limit 100 drop the 50 oldest for this round.
        /// </summary>
        private bool ApplyWindowsSize(Dictionary<long, Item> hashTable, int limit, bool sortByDate)
        {
            int size = hashTable.Count;
            if (size <= limit) return true;

            var list = new List<Item>();

            foreach (var pair in hashTable)
            {
                list.Add(pair.Value);
            }

            if (sortByDate)
            {
                list.Sort((item1, item2) => item2.InternalDate.CompareTo(item1.InternalDate));
            }

            for (int i = limit; i < size; i++)
            {
                hashTable.Remove(list[i].Uid);
            }

            return size <= limit;
        }
        /// <summary>
        /// Limits are 100 adds, 100 changes and 200 deletes. Each call is written before &amp;&amp;
        /// answer, so all three buffers are trimmed even after an earlier one was cut. A false
        /// result makes GetRemoteChangesList cache the fetch and set MoreItems.
        /// </summary>
        private bool ApplyWindowSize(Dictionary<long, Item> addedHash, Dictionary<long, Item> changedHash, Dictionary<long, Item> deletedHash, bool sortByDate)
        {
            int addedHashLimit = 100;
            int changedHashLimit = 100;
            int deletedHashLimit = 200;
            bool answer = ApplyWindowsSize(addedHash, addedHashLimit, sortByDate);
            answer = ApplyWindowsSize(changedHash, changedHashLimit, sortByDate) && answer;
            answer = ApplyWindowsSize(deletedHash, deletedHashLimit, sortByDate) && answer;

            return answer;
        }

        /// <summary>
        /// The cache key is the folder's FullPath.
        /// </summary>
        private void RemoveFetchFastResults(Folder folder)
        {
            if (m_fetchFastHash.ContainsKey(folder.FullPath))
            {
                m_fetchFastHash.Remove(folder.FullPath);
            }
        }

        private void UpdateFetchFastResults(Folder folder, FetchFastResult fetchFast)
        {
            RemoveFetchFastResults(folder);
            m_fetchFastHash.Add(folder.FullPath, fetchFast);
        }

        /// <summary>
        /// Mod-sequence stored with a trimmed fetch, or 0 when nothing is cached for the folder.
        /// </summary>
        private long GetModSeq(Folder folder)
        {
            FetchFastResult res;
            if (!m_fetchFastHash.TryGetValue(folder.FullPath, out res))
            {
                return 0;
            }

            return res.ModSeq;
        }

        /// <summary>
        /// Folds a cached, trimmed fetch result into the new one. Items are united by UID with new
        /// items replacing cached ones, new vanished UIDs remove cached items, and both vanished
        /// lists are joined with a comma and kept in newFetchFast.
        /// </summary>
        private void MergeFetchFastResults(Folder folder, ref FetchFastResult newFetchFast)
        {
            FetchFastResult fetch;
            if (!m_fetchFastHash.TryGetValue(folder.FullPath, out fetch))
            {
                return;
            }

            // A cache slot holding null is treated like no cache, and the new result is used as
            // fetched.
            if (fetch == null)
            {
                return;
            }

            var items = new Dictionary<long, Item>();

            // copy old refults
            for (int i = 0; i < fetch.Items.Count; i++)
            {
                if (!items.ContainsKey(fetch.Items[i].Uid))
                {
                    items.Add(fetch.Items[i].Uid, fetch.Items[i]);
                }
            }

            // process removed uids
            if (!string.IsNullOrEmpty(newFetchFast.Vanished))
            {
                // Each part is a single UID or an inclusive range a:b. Example: cached UIDs 5, 6,
                // 7 and new vanished "6:7" leave 5; a new item 8 gives 5 and 8. Parts are parsed
                // with Convert.ToInt64, which throws on a part that is not a number.
                var vanishedCommands = newFetchFast.Vanished.Split(',');
                foreach (var command in vanishedCommands)
                {
                    if (command.IndexOf(":") < 0)
                    {
                        // simple single item delete
                        long id = Convert.ToInt64(command);
                        if (items.ContainsKey(id))
                        {
                            items.Remove(id);
                        }
                    }
                    else
                    {
                        // range of items delete
                        var ids = command.Split(':');
                        if (ids != null && ids.Length == 2)
                        {
                            long idFrom = Convert.ToInt64(ids[0]);
                            long idTo = Convert.ToInt64(ids[1]);
                            for (long i = idFrom; i <= idTo; i++)
                            {
                                if (items.ContainsKey(i))
                                {
                                    items.Remove(i);
                                }
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(fetch.Vanished))
                {
                    fetch.Vanished = newFetchFast.Vanished;
                }
                else
                {
                    fetch.Vanished += "," + newFetchFast.Vanished;
                }
            }

            // process items with flag changes or new arrivals
            for (int i = 0; i < newFetchFast.Items.Count; i++)
            {
                if (items.ContainsKey(newFetchFast.Items[i].Uid))
                {
                    items.Remove(newFetchFast.Items[i].Uid);
                }
                items.Add(newFetchFast.Items[i].Uid, newFetchFast.Items[i]);
            }

            // The cached object keeps its slot in m_fetchFastHash but loses its items and vanished
            // list; UpdateFetchFastResults or RemoveFetchFastResults replaces or removes it at the
            // end of the round.
            fetch.Items.Clear();
            newFetchFast.Items.Clear();

            foreach (var item in items)
            {
                newFetchFast.Items.Add(item.Value);
            }

            newFetchFast.Vanished = fetch.Vanished;
            fetch.Vanished = "";
        }

        /// <summary>
        /// Selects the folder and fills the remote buffers by UID. modSeq gets the server's highest
        /// mod-sequence when nothing changed or all changes fit the window, else stays 0.
        /// UIDValidity, totalItems and totalUnseen come from the select status. Returns false only
        /// when selecting or fetching fails; an abort leaves it true.
        /// </summary>
        private bool GetRemoteChangesList(Folder folder,
            Dictionary<long, Item> deletedHash,
            Dictionary<long, Item> changedHash,
            Dictionary<long, Item> addedHash,
            out long modSeq, out long UIDValidity,
            SynchronizationType forcefull, IProgress progress, bool calendarResyncForced,
            out int totalItems, out int totalUnseen, ItemSyncTask syncTask)
        {
            bool retVal = true;
            modSeq = 0;
            UIDValidity = 0;
            totalItems = 0;
            // -1 marks an unread count the server did not report; SyncItems then skips its unread
            // comparison.
            totalUnseen = -1;
            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Entering GetRemoteChangesList, clearing dictionaries (3)"));
            deletedHash.Clear();
            changedHash.Clear();
            addedHash.Clear();
            String title = Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES") + " {0}";
            if (progress != null)
            {
                progress.SetCaption(string.Format(title,
                    Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FOLDER_STATUS")));
            }
            Folder selFolder = null;
            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Selecting folder {0}", folder == null ? "null" : folder.DisplayName));
            var rsp = m_syncIMAPClient.SelectWithStatus(folder);
            if (rsp != null)
            {
                selFolder = rsp.GatheredInformation;
            }
            if (selFolder == null)
            {
                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Folder info of {0} is null", folder == null ? "null" : folder.DisplayName));
                retVal = false;
            }
            else
            {
                if (IsAborting)
                {
                    Logger.Instance.WriteLog("Outlook is terminating, aborting getremotechanges operation immediately");
                    goto ENDOFTHISFUNCTION;
                }

                UIDValidity = selFolder.UidValidity;
                totalItems = selFolder.Exists;
                if (selFolder.Unread.HasValue)
                {
                    totalUnseen = selFolder.Unread.Value;
                }

                //iw_config - remove from changed folder and keep original folder 
                if (!ConnectorSettings.Instance.ChangedSyncFolderForNDays.Contains("," + folder.OutlookId + ",")
                    && !folder.IsGroupware)
                {
                    // The first time a mail folder is met, its id is appended to the
                    // comma-separated ChangedSyncFolderForNDays and saved, and HighestModSeq
                    // becomes 1, so the shortcut below cannot apply and the fetch starts from 1.
                    // Example: ",A,B," plus folder C becomes ",A,B,C,".
                    ConnectorSettings.Instance.ChangedSyncFolderForNDays += folder.OutlookId + ",";
                    ConnectorSettings.Instance.Save();
                    folder.HighestModSeq = 1;
                }

                // Same UIDVALIDITY and mod-sequence on a NormalSync: nothing to fetch, the buffers
                // stay empty and modSeq keeps the server value.
                if (selFolder.UidValidity == folder.UidValidity &&
                    selFolder.HighestModSeq == folder.HighestModSeq && forcefull == SynchronizationType.NormalSync)
                {
                    modSeq = selFolder.HighestModSeq;
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Nothing changed in {0}", folder.DisplayName));
                    /// Nothing changes in this case
                    goto ENDOFTHISFUNCTION;
                }

                FetchFastResult fetchFast = null;

                // Passed to FetchFast; Files folders set to download fully use 1e11, the same
                // value GetKOUKLimit returns for Full.
                long KOUK;
                if (folder.DefaultFolderType == DefaultFolderType.Files &&
                    ConnectorSettings.Instance.DownloadFilesFully)
                {
                    KOUK = (long)1e11;
                }
                else
                {
                    KOUK = GetKOUKLimit();
                }

                // A changed UIDVALIDITY, when one was stored, means the stored UIDs no longer
                // match the server. Everything is fetched and items are matched by IWId: matches
                // get their UID updated and changed flags queued, local items missing on the
                // server are deleted, and remote items missing locally become adds. A stored 0
                // uses the normal path.
                if (selFolder.UidValidity != folder.UidValidity && folder.UidValidity != 0)
                {
                    /// plan - obtain UIDs, try to sync directly using the entryid of the system given up into a new entryid in the database
                    /// merge the entryid's (of course of both sides sames - so the same items are moved
                    /// - uids as new entries will be obtained -> update the items in the database
                    //Obtain items using 0:* - fetch "results" "dbhash" "olhash"   
                    //Add all found in both places to the updateHash
                    //Get list of new added - which are in results...yes
                    //add all not in the dbhash and olhash
                    //Analyze dbhash -> the old deletes will be done well (are not in results...yes)                    
                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_UID_VALIDITY_FETCH")));
                    }
                    Logger.Instance.WriteLog("UID violation detected - smart solving");
                    fetchFast = m_syncIMAPClient.FetchFast(folder, 0, KOUK, progress,
                        Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_UID_VALIDITY_FETCH") + ":" +
                        Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FETCH_PROGRESS"), "1:");
                    // A null fetch fails this round before the stored UIDVALIDITY is updated, so
                    // the next run enters this branch again.
                    if (fetchFast == null)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Fetch result of {0} is null, aborting", folder.DisplayName));
                        retVal = false;
                        // this may happen if folder is reverted, and we get an error => chicken and egg -> next sync again
                        goto ENDOFTHISFUNCTION;
                    }

                    // Ignored entries are keyed by UID, so the folder's ignored list is discarded
                    // along with the old UIDs.
                    m_database.DeleteIgnoredHash(folder);

                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_UID_VALIDITY")));
                    }
                    var dbItems = new List<Item>(m_database.GetItems(folder).Values);

                    var dbUidHash = new Dictionary<string, Item>();

                    foreach (var dbItem in dbItems)
                    {
                        try
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding localItemsHash {0}", dbItem.IWId));
                            // Duplicate IWIds keep the first record and are only logged.
                            if (!SafeDictionaryAdd(dbUidHash, dbItem.IWId, dbItem))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("GetRemoteChangesList, failure of localItemsHash, key already exists"));
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WriteLog(LogLevel.Error, e.Message);
                        }
                    }

                    Dictionary<string, Item> remoteUidHash = new Dictionary<string, Item>();
                    foreach (var remoteItem in fetchFast.Items)
                    {
                        try
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding remoteItemsHash {0}", remoteItem.IWId));
                            if (!SafeDictionaryAdd(remoteUidHash, remoteItem.IWId, remoteItem))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("GetRemoteChangesList, failure of remoteItemsHash, key already exists"));
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WriteLog(LogLevel.Error, e.Message);
                        }
                    }

                    int deletes = 0;
                    int matches = 0;

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Updating UID of each local item"));

                    foreach (var pair in dbUidHash)
                    {
                        Item remoteItem;
                        Item localItem = pair.Value;

                        // Example: local IWId K with UID 10 and remote K with UID 3: the database
                        // UID becomes 3. If the flags or tag hashes differ too, the remote item
                        // gets the local EntryID and download state and is queued as changed.
                        if (remoteUidHash.TryGetValue(pair.Key, out remoteItem))
                        {
                            if (remoteItem.Uid != localItem.Uid)
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("UID {0} != {1}, changing database", remoteItem.Uid, localItem.Uid));
                                m_database.UpdateItemUid(folder, localItem, remoteItem.Uid);
                            }
                            if (remoteItem.FlagsNum != localItem.FlagsNum || remoteItem.CreatedTagsHash != localItem.DBTagsHash)
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("FLAGSNUM {0} != {1}, changing database",
                                remoteItem.FlagsNum, localItem.FlagsNum));
                                // this item has changed
                                remoteItem.EntryID = localItem.EntryID;
                                remoteItem.FullyDownloaded = localItem.FullyDownloaded;
                                if (!SafeDictionaryAdd(changedHash, remoteItem.Uid, remoteItem))
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                        string.Format("GetRemoteChangesList, failure of changedHash, key already exists"));
                                }
                            }
                            matches++;
                        }
                        else
                        {
                            // The database record is removed only if the Outlook delete succeeded;
                            // otherwise the item stays in both and is not counted.
                            if (m_itemManager.DeleteItem(pair.Value))
                            {
                                m_database.DeleteItem(pair.Value);
                                deletes++;
                            }
                        }
                        if (IsAborting)
                        {
                            Logger.Instance.WriteLog(
                                "Stopping itemsync-getremotechanges due to Outlook stop");
                            goto ENDOFTHISFUNCTION;
                        }
                    }

                    foreach (var pair in remoteUidHash)
                    {
                        var remoteItem = pair.Value;
                        if (!dbUidHash.ContainsKey(pair.Key))
                        {
                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Going through remote items not existing locally: addedHash.Add({0})", remoteItem.Uid));
                            if (!SafeDictionaryAdd(addedHash, remoteItem.Uid, remoteItem))
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("GetRemoteChangesList, failure of addedHash, key already exists"));
                            }
                        }
                    }

                    // The real operation total counts every add, and every groupware change since
                    // those are fetched, before the window trims them.
                    syncTask.SetRealOperationsTotal(addedHash.Count + (folder.IsGroupware ? changedHash.Count : 0), SyncOperationType.Fetch);
                    // When everything fits, modSeq takes the server value and any cache is
                    // dropped; otherwise the task is set to repeat and the full fetch is cached
                    // with the server mod-sequence for the next round.
                    if (ApplyWindowSize(addedHash, changedHash, deletedHash, !folder.IsGroupware /*order by date*/ ))
                    {
                        modSeq = selFolder.HighestModSeq;

                        RemoveFetchFastResults(folder);
                    }
                    else
                    {
                        syncTask.MoreItems = true;
                        fetchFast.ModSeq = selFolder.HighestModSeq;
                        UpdateFetchFastResults(folder, fetchFast);
                    }

                    // Stored after the rebuild so the next run compares against the new value and
                    // takes the normal path.
                    m_database.UpdateFolderUidValidity(folder, selFolder.UidValidity);

                    // item uid has been changed, because the folder has been moved, or the mailserver has changed, or someone throwed out the database
                    Logger.Instance.WriteLog(string.Format("Smart uid violation resolver finished, matches={0}, deletes={1}, adds={2}",
                        matches, deletes, addedHash.Count));
                }
                else if (IsAborting)
                {
                    Logger.Instance.WriteLog("Stopping itemsync-getremotechanges due to Outlook stop");
                }
                else
                {
                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FOLDER_CONTENTS")));
                    }
                    fetchFast = null;
                    string uids = "1:*";
                    switch (forcefull)
                    {
                        // NormalSync fetches from the larger of the stored mod-sequence and the
                        // cached one, then merges the cached items. Example: stored 500 and cached
                        // 620 fetch from 620 and add the leftovers of the trimmed round.
                        case SynchronizationType.NormalSync:
                            var lastMod = GetModSeq(folder);
                            // GetUIDs supplies the UID set the fetch covers; the initial "1:*" is
                            // replaced in both branches.
                            uids = m_syncIMAPClient.GetUIDs(folder);
                            fetchFast = m_syncIMAPClient.FetchFast(folder,
                                folder.HighestModSeq > lastMod ? folder.HighestModSeq : lastMod, KOUK, progress,
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FOLDER_CONTENTS") + ":" +
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FETCH_PROGRESS"), uids);
                            MergeFetchFastResults(folder, ref fetchFast);
                            break;
                        // FullSync fetches from 0 over the current UID list and does not merge the
                        // cache.
                        case SynchronizationType.FullSync:
                            uids = m_syncIMAPClient.GetUIDs(folder);
                            fetchFast = m_syncIMAPClient.FetchFast(folder, 0, KOUK, progress,
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FOLDER_CONTENTS") + ":" +
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_FETCH_PROGRESS"), uids);
                            break;
                    }
                    if (fetchFast == null)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Remote changes were requested but server did not deliver them, abort is imminent"));
                        retVal = false;
                        goto ENDOFTHISFUNCTION;
                    }
                    var mayBeChanged = new Dictionary<long, bool>();
                    var itemsLocalOut = new Dictionary<long, Item>();
                    var localGWItems = new Dictionary<string, Item>();

                    // Items the database marks as excluded are queued as remote deletes first, so
                    // the remote delete step removes them from Outlook.
                    foreach (var dbItem in m_database.GetItemsExcludedSync(folder))
                    {
                        SafeDictionaryAdd(deletedHash, dbItem.Uid, dbItem);
                    }

                    if (fetchFast.Items.Count > 0)
                    {
                        if (progress != null)
                        {
                            progress.SetCaption(string.Format(title,
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_DB_CONTENTS")));
                        }
                        List<Item> dbItems = null;
                        // Database lookup of the fetched items: by UID for mail, by IWId for
                        // groupware, since a groupware item can come back with the same IWId under
                        // a new UID, handled below.
                        if (!folder.IsGroupware)
                        {
                            var uidList = new List<long>();
                            foreach (var remoteItem in fetchFast.Items)
                            {
                                Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Folder is not groupware, uidList.Add({0})", remoteItem.Uid));
                                uidList.Add(remoteItem.Uid);
                            }
                            dbItems = m_database.GetItems(folder, uidList);
                        }
                        else
                        {
                            var remoteItems = new List<string>();
                            foreach (var remoteItem in fetchFast.Items)
                            {
                                Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Folder is groupware, remoteItem.Add({0})", remoteItem.IWId));
                                remoteItems.Add(remoteItem.IWId);
                            }
                            dbItems = m_database.GetItems(folder, remoteItems);
                        }

                        foreach (var dbItem in dbItems)
                        {
                            try
                            {
                                if (folder.IsGroupware)
                                {
                                    Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Folder is groupware, localItem.Add({0})", dbItem.IWId));
                                    if (!SafeDictionaryAdd(localGWItems, dbItem.IWId, dbItem))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetRemoteChangesList, failure of localGWItems, key already exists"));
                                    }
                                }
                                else
                                {
                                    Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Folder is not groupware, localiItem.Add({0})", dbItem.Uid));
                                    if (!SafeDictionaryAdd(itemsLocalOut, dbItem.Uid, dbItem))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("CheckDelete, failure of localItems, key already exists"));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.WriteLog(LogLevel.Error, e.Message);
                            }
                        }
                    }

                    if (progress != null)
                    {
                        progress.SetCaption(string.Format(title,
                            Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_PROCESSING_ADD_CHANGE")));
                    }
                    foreach (var remoteItem in fetchFast.Items)
                    {
                        if (folder.IsGroupware)
                        {
                            Item localItem;
                            // Same IWId under a new UID: the server replaced the item. It is
                            // queued as changed under the old local UID, carrying the local
                            // EntryID, and that UID is protected in mayBeChanged from the vanished
                            // list below.
                            if (localGWItems.TryGetValue(remoteItem.IWId, out localItem))
                            {
                                //set the mutable part
                                if (localItem.Uid != remoteItem.Uid)
                                {
                                    remoteItem.EntryID = localItem.EntryID;
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("UIDs does not match, {0} != {1}, remote entry ID: {2}",
                                        localItem.Uid, remoteItem.Uid, remoteItem.EntryID));

                                    remoteItem.FullyDownloaded = localItem.FullyDownloaded;
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Server updated this item, changedHash.Add({0})", remoteItem.Uid));
                                    if (!SafeDictionaryAdd(changedHash, localItem.Uid, remoteItem))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetRemoteChangesList, failure of changedHash, uids mismatch, key already exists"));
                                    }
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Delete prevention, NonDeleteHash.Add({0})", localItem.Uid));
                                    if (!SafeDictionaryAdd(mayBeChanged, localItem.Uid, true))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetRemoteChangesList, failure of NonDeleteHash, uids mismatch, key already exists"));
                                    }
                                }
                                /// This is critical for some calendar resync actions to resolve shared calendars
                                /// Otherwise such items simply are not seen - only resolved in the database
                                /// The performance impact is negligible, the noll hash may still accumulate - but emptied after full sync

                                if (calendarResyncForced)
                                {
                                    // With a forced calendar resync every matching item is also
                                    // queued as changed under its remote UID, so shared calendar
                                    // items are fetched again; a UID already queued keeps its
                                    // entry.
                                    remoteItem.EntryID = localItem.EntryID;
                                    remoteItem.FullyDownloaded = localItem.FullyDownloaded;
                                    SafeDictionaryAdd(changedHash, remoteItem.Uid, remoteItem);
                                }
                            }
                            else
                            {
                                // Unknown IWId: a database record with the same UID but no IWId
                                // only gets the IWId filled in; one with another IWId, or no
                                // record at all, makes the remote item an add.
                                localItem = m_database.GetItem(folder, remoteItem.Uid);
                                //we have to extract the entry id of the similar (the same with new generation of IWId) object
                                if (localItem != null)
                                {
                                    if (string.IsNullOrEmpty(localItem.IWId))
                                    {
                                        // Extra security
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Updating item IWId, {0}", remoteItem.IWId));
                                        m_database.UpdateItemIWId(folder, localItem, remoteItem.IWId);
                                    }
                                    else
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Add list safeguard, addedHash.Add({0})", remoteItem.Uid));
                                        if (!SafeDictionaryAdd(addedHash, remoteItem.Uid, remoteItem))
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                                string.Format("GetRemoteChangesList, failure of addedHash, IWId is empty, key already exists"));
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("No DB entry, add list safeguard, addedHash.Add({0})", remoteItem.Uid));
                                    if (!SafeDictionaryAdd(addedHash, remoteItem.Uid, remoteItem))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetRemoteChangesList, failure of addedHash, local item is null, key already exists"));
                                    }
                                }
                            }
                        }
                        else
                        {
                            Item itemLocal = null;
                            // Mail: a known UID is queued as changed when the flags or tag hashes
                            // differ, carrying the local EntryID and download state; an unknown
                            // UID is an add.
                            if (itemsLocalOut.TryGetValue(remoteItem.Uid, out itemLocal))
                            {
                                //flags
                                if (itemLocal.FlagsNum != remoteItem.FlagsNum ||
                                    itemLocal.DBTagsHash != remoteItem.CreatedTagsHash)
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Flags are not in place, {0} != {1}",
                                        itemLocal.FlagsNum, remoteItem.FlagsNum));

                                    remoteItem.EntryID = itemLocal.EntryID;
                                    remoteItem.FullyDownloaded = itemLocal.FullyDownloaded;
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("changedHash.Add({0})", remoteItem.Uid));
                                    if (!SafeDictionaryAdd(changedHash, remoteItem.Uid, remoteItem))
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                            string.Format("GetRemoteChangesList, failure of changedHash, FlagsNum mismatch, key already exists"));
                                    }
                                }
                            }
                            else
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Remote server change, changedHash.Add({0})", remoteItem.Uid));
                                if (!SafeDictionaryAdd(addedHash, remoteItem.Uid, remoteItem))
                                {
                                    Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                        string.Format("GetRemoteChangesList, failure of addedHash, key already exists"));
                                }
                            }
                        }
                        if (IsAborting)
                        {
                            Logger.Instance.WriteLog(
                                "Stopping itemsync-getremotechanges due to Outlook stop");
                            goto ENDOFTHISFUNCTION;
                        }
                    }

                    if (!string.IsNullOrEmpty(fetchFast.Vanished))
                    {
                        if (progress != null)
                        {
                            progress.SetCaption(string.Format(title,
                                Localizer.Instance.GetText("SYNC_STATUS_GETTING_REMOTE_CHANGES_PROCESSING_DELETE")));
                        }
                        // Vanished UIDs become (from, to) pairs for one database query. Example:
                        // "4,7:9" becomes (4, 4) and (7, 9).
                        var sqlConditions = new List<Tuple<long, long>>();

                        var vanishedItems = fetchFast.Vanished.Split(',');
                        List<Item> itemsReadyToDelete;
                        foreach (var vanishedItem in vanishedItems)
                        {
                            if (vanishedItem.IndexOf(":") < 0)
                            {
                                Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Constructing SQL condition {0}", Convert.ToInt64(vanishedItem)));
                                sqlConditions.Add(new Tuple<long, long>(Convert.ToInt64(vanishedItem),
                                    Convert.ToInt64(vanishedItem)));
                            }
                            else
                            {
                                var vanishedItdItem = vanishedItem.Split(':');
                                if (vanishedItdItem != null && vanishedItdItem.Length == 2)
                                {
                                    Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Constructing SQL condition {0}:{1}", Convert.ToInt64(vanishedItdItem[0]), Convert.ToInt64(vanishedItdItem[1])));
                                    sqlConditions.Add(new Tuple<long, long>(Convert.ToInt64(vanishedItdItem[0]),
                                        Convert.ToInt64(vanishedItdItem[1])));
                                }
                            }
                        }
                        itemsReadyToDelete = m_database.GetItems(folder, sqlConditions);
                        if (itemsReadyToDelete != null)
                        {
                            foreach (var itemReady in itemsReadyToDelete)
                            {
                                // Records UIDs protected in mayBeChanged are kept, since their
                                // items were replaced rather than deleted.
                                if (!mayBeChanged.ContainsKey(itemReady.Uid))
                                {
                                    try
                                    {
                                        Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("deletedHash.Add({0})", itemReady.Uid));
                                        if (!SafeDictionaryAdd(deletedHash, itemReady.Uid, itemReady))
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority,
                                                string.Format("GetRemoteChangesList, failure of deletedHash, key already exists"));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Instance.WriteLog(LogLevel.Error, e.Message);
                                    }
                                }
                            }
                        }
                    }

                    //filters for ignored items
                    var ignoreTestHash = new List<long>();
                    // Ignored UIDs are looked up only for the adds, but each one found is removed
                    // from all three buffers.
                    foreach (var pair in addedHash)
                    {
                        ignoreTestHash.Add(pair.Key);
                    }
                    var ignored = m_database.GetIgnoredHash(folder, ignoreTestHash);
                    foreach (var pair in ignored)
                    {
                        try
                        {
                            if (addedHash.ContainsKey(pair.Key))
                            {
                                addedHash.Remove(pair.Key);
                            }
                            if (changedHash.ContainsKey(pair.Key))
                            {
                                changedHash.Remove(pair.Key);
                            }
                            if (deletedHash.ContainsKey(pair.Key))
                            {
                                deletedHash.Remove(pair.Key);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WriteException("Unable to remove hashes", e);
                        }
                    }

                    // Counted before trimming, as in the UIDVALIDITY branch.
                    syncTask.SetRealOperationsTotal(addedHash.Count + (folder.IsGroupware ? changedHash.Count : 0), SyncOperationType.Fetch);
                    // Mail and groupware calendars keep their newest items when trimmed; other
                    // groupware folders keep enumeration order.
                    bool sortByDate = !folder.IsGroupware || folder.DefaultFolderType == DefaultFolderType.Event;
                    if (ApplyWindowSize(addedHash, changedHash, deletedHash, sortByDate))
                    {
                        modSeq = selFolder.HighestModSeq;
                        RemoveFetchFastResults(folder);
                    }
                    else
                    {
                        syncTask.MoreItems = true;
                        fetchFast.ModSeq = selFolder.HighestModSeq;
                        UpdateFetchFastResults(folder, fetchFast);
                    }
                }
            }
            ENDOFTHISFUNCTION:
            return retVal;
        }

        /// <summary>
        /// Disposes the finished request object once the async client reports it complete.
        /// </summary>
        private void OnAsyncRequestCompleted(object sender, RequestCompletedEventArgs e)
        {
            var cmd = sender as ImapRequest; // this is enumerator object - not communication object thats why we don't write try finally with dispose command
            if (cmd != null)
            {
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Content updates of groupware and drafts return to Outlook as RemoteUpdate actions.
        /// </summary>
        private void OnAsyncUpdateRequestItemCompleted(object sender, ItemCompletedEventArgs e)
        {
            AddItemsToOutlook(e.CompletedItem.Items, OutlookControllerAction.ActionType.RemoteUpdate, false);
        }

        /// <summary>
        /// Local adds confirmed by the server return to Outlook as RemoteAdd actions.
        /// </summary>
        private void OnAsyncAppendRequestItemCompleted(object sender, ItemCompletedEventArgs e)
        {
            AddItemsToOutlook(e.CompletedItem.Items, OutlookControllerAction.ActionType.RemoteAdd, false);
        }

        /// <summary>
        /// Downloads from the folder sync are enqueued in the normal lane as Add actions.
        /// </summary>
        private void OnAsyncRequestItemCompleted(object sender, ItemCompletedEventArgs e)
        {
            AddItemsToOutlook(e.CompletedItem.Items, OutlookControllerAction.ActionType.Add, false);
        }

        /// <summary>
        /// Single-item downloads from SyncItem use the priority lane.
        /// </summary>
        private void OnAsyncPriorityRequestItemCompleted(object sender, ItemCompletedEventArgs e)
        {
            AddItemsToOutlook(e.CompletedItem.Items, OutlookControllerAction.ActionType.Add, true);
        }

        /// <summary>
        /// Hands a batch of completed items to Outlook. For Add actions each item is marked fully
        /// downloaded only when its requested part was the body. Every item is reported to its
        /// folder task, and the whole batch is queued under the parent folder of the first item.
        /// </summary>
        private void AddItemsToOutlook(List<Item> items, OutlookControllerAction.ActionType actionType, bool priority)
        {
            if (items != null && items.Count > 0)
            {
                DelayExecution();

                foreach (var item in items)
                {
                    // fetchfast gives each item in the imap server way to update
                    if (actionType == OutlookControllerAction.ActionType.Add)
                    {
                        item.FullyDownloaded = item.DownloadOrder == ItemPart.Body;
                    }
                    ItemImapOperationCompleted(item);
                }

                OutlookControllerAction action = new OutlookControllerAction(items, actionType);
                var folderId = items[0].ParentFolder.OutlookId;
                if (priority)
                {
                    m_outlookRequestQueue.EnqueuePriority(folderId, action);
                }
                else
                {
                    m_outlookRequestQueue.Enqueue(folderId, action);
                }
            }
        }

        /// <summary>
        /// Adds through the non-generic IDictionary, so one method serves every buffer type. A
        /// duplicate key keeps the existing value, is logged and returns false; a key or value of
        /// the wrong type makes Add throw.
        /// </summary>
        private bool SafeDictionaryAdd(IDictionary dictionary, object key, object value)
        {
            bool success = false;
            if (!dictionary.Contains(key))
            {
                dictionary.Add(key, value);
                success = true;
            }
            else
            {
                string msg;
                if (value is Item)
                {
                    var item = (Item)value;
                    msg = string.Format("Key {0} related to item UID:{1} already added", key, item.Uid);
                }
                else
                {
                    msg = string.Format("Key {0} already added", key);
                }

                Logger.Instance.WriteLog(LogLevel.DebugPriority, msg);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Attempt to avoid calling some Outlook actions in the same time;
        /// active only when DELAYED_EXECUTION is defined
        /// </summary>
        [Conditional("DELAYED_EXECUTION")]
        private void DelayExecution()
        {
            // Calls to this method are dropped unless the DELAYED_EXECUTION symbol is defined, as
            // ConditionalAttribute specifies.
            Thread.Sleep(c_delayTime);
        }

        /// <summary>
        /// Module name reported through IModule.
        /// </summary>
        public string Name
        {
            get { return "ItemSync"; }
        }

        /// <summary>
        /// Set only by Stop and not reset in this class. SyncItems and both change-list methods
        /// check it between steps and leave through their exit labels.
        /// </summary>
        public bool IsAborting
        {
            get;
            private set;
        }

        /// <summary>
        /// Only raises the flag; requests already queued on the IMAP clients are not cancelled
        /// here.
        /// </summary>
        public void Stop()
        {
            IsAborting = true;
        }
    }
}
