/*
 * Routes item operations to one of seven per-folder-kind OOM item managers, picked from a
 * DefaultFolderType, and adds folder-level helpers that call the Outlook object model directly. It
 * counts items, builds a map from entry ID to unread flag plus two timestamps, and reads or writes
 * user properties. A lock-protected expiring dictionary keeps entry IDs whose add events should be
 * ignored. When an entry drops out of that dictionary, the manager raises ItemExpired with the
 * expired item. COM objects fetched here (subfolders, tables, user properties) are released right
 * after use. Only the ignore dictionary is torn down on dispose.
 */
using System;
using System.Collections.Generic;
using Zaltavex.OutlookConnectorDefs.Interfaces.Logging;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Outlook = Microsoft.Office.Interop.Outlook;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorObjects;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorCommunication.Helpers;
using Zaltavex.OutlookConnectorDefs.Interfaces.Operations;

namespace Zaltavex.OutlookConnectorAddIn
{
    using Zaltavex.GarviTra.Other;

    /// <summary>
    /// Facade over the per-type OOM managers. Most public item methods just resolve a manager
    /// through GetProperManagerOOM and forward the call. The constructor reads
    /// RootObjectsManagerOOM.Instance, so that singleton must be set up before an instance is
    /// created.
    /// </summary>
    public class ItemManager : IDisposable
    {
        // to detect redundant calls
        private bool m_isDisposed;

        private ILoader m_loader = null;
        private Outlook.Application m_application = null;

        /// <summary>
        /// Backing delegate for ItemExpired. Always read or change it under m_handlerLocker.
        /// </summary>
        protected ItemIntegrityCheckHandler m_itemIntegrityCheck;
        /// <summary>
        /// Guards only the ItemExpired delegate. It is separate from m_syncRoot, so subscribing
        /// never waits on ignore-list work.
        /// </summary>
        protected readonly object m_handlerLocker = new object();
        /// <summary>
        /// Explicit accessors combine delegates under the lock, so concurrent add and remove calls
        /// cannot lose a subscriber.
        /// </summary>
        public event ItemIntegrityCheckHandler ItemExpired
        {
            add
            {
                lock (m_handlerLocker)
                    m_itemIntegrityCheck += value;
            }
            remove
            {
                lock (m_handlerLocker)
                    m_itemIntegrityCheck -= value;
            }
        }

        // OOM Item Managers
        private MailItemManagerOOM m_mailItemManagerOOM;
        /// <summary>
        /// Created once in the constructor and kept for the object's lifetime. GetProperManagerOOM
        /// hands them out, and nothing here replaces them.
        /// </summary>
        private AppointmentItemManagerOOM m_appointmentItemManagerOOM;
        private ContactItemManagerOOM m_contactItemManagerOOM;
        private NoteItemManagerOOM m_noteItemManagerOOM;
        private TaskItemManagerOOM m_taskItemManagerOOM;
        private JournalItemManagerOOM m_journalItemManagerOOM;
        private DocumentItemManagerOOM m_documentItemManagerOOM;

        /// <summary>
        /// Entries pushed by PushIgnoredEntryId live here until they expire. Expiry fires
        /// ObjectExpired, which is wired to OnIgnoredObjectExpired.
        /// </summary>
        private ExpirableDictionaryWithSearch m_ignoreAddEvents;
        /// <summary>
        /// Serializes every access to m_ignoreAddEvents from this class: push, emptiness check and
        /// lookup.
        /// </summary>
        private readonly object m_syncRoot = new object();

        public Outlook.Application Application

        {
            get
            {
                return m_application;
            }
        }

        /// <summary>
        /// Captures the loader and application from the singleton once, so later changes to the
        /// singleton are not seen by this instance.
        /// </summary>
        public ItemManager()
        {
            m_loader = RootObjectsManagerOOM.Instance.Loader; ;
            m_application = RootObjectsManagerOOM.Instance.Application;

            m_mailItemManagerOOM = new MailItemManagerOOM();
            m_appointmentItemManagerOOM = new AppointmentItemManagerOOM();
            m_contactItemManagerOOM = new ContactItemManagerOOM();
            m_noteItemManagerOOM = new NoteItemManagerOOM();
            m_taskItemManagerOOM = new TaskItemManagerOOM();
            m_journalItemManagerOOM = new JournalItemManagerOOM();
            m_documentItemManagerOOM = new DocumentItemManagerOOM();

            // The 20000 goes straight to the expirable dictionary's constructor. The expiry
            // handler is attached at once, so no expiry can be missed.
            m_ignoreAddEvents = new ExpirableDictionaryWithSearch(20000);
            m_ignoreAddEvents.ObjectExpired += OnIgnoredObjectExpired;
        }

        /// <summary>
        /// The manager is chosen from the parent folder's DefaultFolderType, so item.ParentFolder
        /// must not be null.
        /// </summary>
        public bool AddItem(Item item)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).AddItem(item);
        }

        /// <summary>
        /// Each item is stored with the value true. A failing Add is logged and swallowed, so
        /// callers cannot tell whether the push succeeded.
        /// </summary>
        public void PushIgnoredEntryId(ExpirableItem item)
        {
            lock (m_syncRoot)
            {
                try
                {
                    m_ignoreAddEvents.Add(item, true);
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteLog("Unable to push ignored entry id: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes the same lock as the push and lookup, so the answer matches the dictionary at one
        /// moment. It may change as soon as the lock is released.
        /// </summary>
        public bool NothingIsIgnored()
        {
            lock (m_syncRoot)
            {
                return m_ignoreAddEvents.IsEmpty();
            }
        }

        /// <summary>
        /// A null or empty entry ID returns false at once, without taking the lock. Any other ID is
        /// checked with ContainsId under m_syncRoot.
        /// </summary>
        public bool IsIgnoredEntryId(string entryId)
        {
            if (entryId == null || entryId.Equals(""))
            {
                return false;
            }

            bool isIgnored = false;

            lock (m_syncRoot)
            {
                if (m_ignoreAddEvents.ContainsId(entryId))
                    isIgnored = true;
            }

            return isIgnored;
        }

        /// <summary>
        /// Returns false instead of throwing. The inner catch handles failures from manager
        /// selection and lookup. The outer catch handles anything thrown while the inner catch
        /// formats or writes its log entry.
        /// </summary>
        public bool GetItem(string entryID, Item item)
        {
            try
            {
                // An exception here also covers item.ParentFolder being null, because the manager
                // lookup runs inside this try.
                try
                {
                    return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).GetItem(entryID, item);
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteLog(String.Format("Exception in GetItem {0} -{1} - {2}", entryID, ex.Message, ex.StackTrace));
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteException(String.Format("Crazy Exception in GetItem {0} ", entryID), ex);
                return false;
            }
        }

        public long GetItemFlag(OutlookItem oItem)
        {
            return GetProperManagerOOM(oItem.FolderType).GetItemFlag(oItem);
        }

        public string GetItemChecksum(OutlookItem oItem)
        {
            return GetProperManagerOOM(oItem.FolderType, oItem).GetItemChecksum(oItem);
        }

        public void UpdateItemFeaturesOOM(Item item, OutlookItem myMail, bool update)
        {
            GetProperManagerOOM(myMail.FolderType).UpdateItemFeaturesOOM(item, myMail, update);
        }

        public bool ChangeItemFlag(Item item)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).ChangeItemFlag(item);
        }

        public void SetCustomProperties(string entryId, Item item)
        {
            GetProperManagerOOM(item.ParentFolder.DefaultFolderType).SetCustomPropertiesOOM(entryId, item);
        }

        public bool DeleteItem(Item item)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).DeleteItem(item);
        }

        /// <summary>
        /// Passing None falls to the default branch of GetProperManagerOOM, so deletion by entry ID
        /// always goes through the mail manager's DeleteItemMAPI.
        /// </summary>
        public bool DeleteItem(string entryId)
        {
            return GetProperManagerOOM(DefaultFolderType.None).DeleteItemMAPI(entryId);
        }

        /// <summary>
        /// Only the item's EntryID and the target folder's entry ID reach the manager; the manager
        /// is picked from the item's current folder type.
        /// </summary>
        public bool MoveItem(Item item, string folderEntryId)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).MoveItem(item.EntryID, folderEntryId);
        }

        public bool DisplayItem(Item item, object oItem)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).DisplayItem(item, oItem);
        }

        public bool DisplayItemFlags(Item item, object oItem)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).DisplayItemFlags(item, oItem);
        }

        public bool DisplayItemAttendees(Item item)
        {
            return GetProperManagerOOM(item.ParentFolder.DefaultFolderType).DisplayItemAttendees(item);
        }

        public void DisplayCustomPropertiesInOutlook(string entryId, Item item)
        {
            GetProperManagerOOM(item.ParentFolder.DefaultFolderType).DisplayCustomPropertiesInOutlook(entryId, item);
        }


        //OOM
        public long GetTotalItemsCountOOM(Outlook.Folder oFolder)
        {
            // Counts the folder's own items, then adds the result of the same method for each
            // subfolder, depth-first. For example, 10 items plus subfolders holding 3 and 4 (with
            // none below) gives 17. If an exception occurs, the partial sum reached so far is
            // returned.
            long count = 0;
            try
            {
                count = oFolder.Items.Count;
                Outlook.Folder oSubFolder;
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= oFolder.Folders.Count; i++)
                {
                    oSubFolder = (Outlook.Folder)oFolder.Folders[i];
                    count += GetTotalItemsCountOOM(oSubFolder);
                    // Each subfolder is released right after its subtree is counted, so at most
                    // one subfolder reference per level is held at a time.
                    if (oSubFolder != null && System.Runtime.InteropServices.Marshal.IsComObject(oSubFolder))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(oSubFolder);
                        oSubFolder = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. The caller gets whatever count had been built up
                // before the failure.
                Logger.Instance.WriteLog("GetTotalItemsCount exception:" + ex.Message + ex.StackTrace);
            }
            return count;
        }
        /// <summary>
        /// Starts the recursion at the root folder of the session's default store, so folders in
        /// other stores are not counted.
        /// </summary>
        public long GetTotalItemsCountOOM()
        {
            return GetTotalItemsCountOOM((Outlook.Folder)m_application.Session.DefaultStore.GetRootFolder());
        }

        /// <summary>
        /// Lists all items of the folder.
        /// </summary>
        public Dictionary<string, Tuple<bool, DateTime, DateTime>> GetHashOfExistingItemsOOM(Outlook.Folder oFolder)
        {
            return GetHashOfExistingItemsOOM(oFolder, null);
        }

        /// <summary>
        /// Opens each listed entry ID one at a time as an OutlookItem and keeps those whose parent
        /// folder has the same EntryID as oFolder. The value is (UnRead, LastModificationTime,
        /// CreationTime). entryIds must not be null, because foreach over null throws.
        /// </summary>
        public Dictionary<string, Tuple<bool, DateTime, DateTime>> GetHashOfExistingItems2OOM(Outlook.Folder oFolder, List<String> entryIds)
        {
            Dictionary<string, Tuple<bool, DateTime, DateTime>> hash = new Dictionary<string, Tuple<bool, DateTime, DateTime>>();
            Dictionary<String, bool> processItemExistance = new Dictionary<string, bool>();

            string folderEntryId = oFolder.EntryID;

            Logger.Instance.WriteLog(String.Format("Item fetching contents of folder {0}", oFolder.Name));
            DateTime start = DateTime.Now;

            // processItemExistance records every ID already seen, so a repeated ID in the input is
            // logged and opened only once.
            foreach (string entryId in entryIds)
            {
                if (processItemExistance.ContainsKey(entryId))
                {
                    Logger.Instance.WriteLog(LogLevel.DebugPriority, String.Format("Hash {0} is duplicated, skip processing", entryId));
                    continue;
                }

                processItemExistance.Add(entryId, true);

                using (OutlookItem oItem = new OutlookItem(entryId))
                {
                    if (oItem.OOMItem == null)
                    {
                        Logger.Instance.WriteLog(LogLevel.DebugPriority, String.Format("Requested {0} item is null", entryId));
                        continue;
                    }
                    // Items whose parent cannot be read are skipped silently. Those in another
                    // folder are logged and skipped, so the result only ever holds items of
                    // oFolder.
                    Outlook.Folder parentFolder = oItem.Parent;
                    if (parentFolder == null)
                    {
                        continue;
                    }
                    if (parentFolder.EntryID != folderEntryId)
                    {
                        Logger.Instance.WriteLog(String.Format("Item {0} does not belong to this folder", oItem.EntryID));
                        continue;
                    }

                    // The comparison is on the upper-cased message class, so a class such as
                    // report.ipm.note also matches and is left out.
                    if ((oItem.MessageClass.ToUpper().StartsWith("REPORT.IPM.")) || (oItem.MessageClass.ToUpper().StartsWith("IPM.TASKREQUEST")))
                    {
                        Logger.Instance.WriteLog(String.Format("Item {0} will not synced to the server (1).", oItem.EntryID));
                        continue;
                    }

                    if (hash.ContainsKey(entryId))
                    {
                        continue;
                    }

                    Logger.Instance.WriteLog(LogLevel.DebugPriority, String.Format("Adding {0}", entryId));
                    hash.Add(entryId, new Tuple<bool, DateTime, DateTime>(oItem.UnRead, oItem.LastModificationTime, oItem.CreationTime));
                }
            }

            TimeSpan duration = DateTime.Now.Subtract(start);
            Logger.Instance.WriteLog(String.Format("Duration = {0}ms", duration.TotalMilliseconds));

            return hash;
        }

        /// <summary>
        /// Method does the cast of the unreadField (as object) returned by ADODB recordset
        /// from SQL remote search to respective bool
        /// https://devblogs.microsoft.com/oldnewthing/20170102-00/?p=95095
        /// </summary>
        private bool SetUnreadField(object unreadField)
        {
            // Defaults to false. A bool passes through unchanged; an int of 65537 or 0 gives
            // false, and 65536 or 1 gives true. Any other int, or any other type, leaves false
            // (other types are also logged), and a failed cast is logged and returns false.
            var value = false;
            try
            {
                if (unreadField is bool)
                {
                    value = (bool)unreadField;
                }
                else if (unreadField is int)
                {
                    int rawValue = (int)unreadField;
                    if (rawValue == 65537 || rawValue == 0)
                    {
                        value = false;
                    }
                    else if (rawValue == 65536 || rawValue == 1)
                    {
                        value = true;
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("There is no acceptable type returned by ADODB");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog($"Unable to cast unread field correctly: {ex.Message}");
            }

            return value;
        }

        /// <summary>
        /// Reads the folder with Outlook Table queries instead of opening each item. It returns
        /// entry ID mapped to (unread, last modification time, creation time), and leaves out
        /// report and task-request classes, IDs on the database ignore list, and the mail item open
        /// in the active inspector. A null entryIds queries the whole folder once. Otherwise each
        /// condition string from ListConditionOLEntryId becomes the where clause of its own query.
        /// </summary>
        public Dictionary<string, Tuple<bool, DateTime, DateTime>> GetHashOfExistingItemsOOM(Outlook.Folder oFolder, List<string> entryIds)
        {
            Dictionary<string, Tuple<bool, DateTime, DateTime>> hash = new Dictionary<string, Tuple<bool, DateTime, DateTime>>();
            // The database record supplies the folder's Drafts flag, its DefaultFolderType and its
            // OutlookId for the ignore list. So oFolder must already be known to the database, or
            // folder.OutlookId throws here.
            Folder folder = RootObjectsManagerOOM.Instance.Database.GetFolder(oFolder.EntryID);
            List<string> ignoreIds = RootObjectsManagerOOM.Instance.Database.GetIgnoreListItems(folder.OutlookId);
            Logger.Instance.WriteLog(String.Format("fetching contents of folder{0}", oFolder.Name));
            // ActiveInspector returns null when no inspector is open, and the null-conditional
            // then gives a null CurrentItem. eIid is used later to skip the item being edited in a
            // mail folder.
            var activeInspector = m_application.ActiveInspector();
            var myIndividualAppointment = activeInspector?.CurrentItem;
            var oItem = new OutlookItem(myIndividualAppointment);
            string eIid = oItem?.EntryID;
            List<string> entryIdsList = null;
            // For a non-null list, the IDs are turned into condition strings, with 500 passed as
            // the second argument. Each string drives one GetTable call below.
            if (entryIds != null)
            {
                entryIdsList = OutlookConnectorStorage.Database.ListConditionOLEntryId(entryIds, 500);
            }
            else
            {
                // The single empty string makes the loop run once with no where clause, so the
                // whole folder is read.
                entryIdsList = new List<string>();
                entryIdsList.Add("");
            }

            DateTime start = DateTime.Now;
            Outlook.Table oTable = null;
            foreach (string entryIdsListItem in entryIdsList)
            {
                string sqlstr = "SELECT * FROM Folder";
                if (String.IsNullOrEmpty(entryIdsListItem) == false)
                {
                    sqlstr += String.Format(" where {0}", entryIdsListItem);
                }

                Logger.Instance.WriteLog(sqlstr);

                try
                {
                    var currentEntryID = string.Empty;
                    var unreadProperty = false;
                    DateTime lastModificationTime = new DateTime();
                    DateTime creationTime = new DateTime();
                    string messageClass = String.Empty;
                    // Each batch gets a fresh table. The finally block releases it even when the
                    // continue for an empty result leaves the try early.
                    oTable = oFolder.GetTable("@SQL=" + sqlstr);
                    int rowcount = oTable.GetRowCount();
                    // An empty result skips only this batch; later batches are still queried.
                    if (rowcount == 0)
                    {
                        continue;
                    }

                    // Columns are cleared and added in a fixed order, because the switch below
                    // reads values purely by position. 1 is the entry ID, 2 is the modification or
                    // received time, 3 is the creation-time source, 4 is the message class, and 5,
                    // when present, is UnRead.
                    oTable.Columns.RemoveAll();
                    oTable.Columns.Add("EntryId");
                    // In Drafts, column 2 is ReceivedTime instead of LastModificationTime, so for
                    // drafts the second tuple field holds that value.
                    if (folder.IsDrafts)
                    {
                        oTable.Columns.Add("ReceivedTime");
                    }
                    else
                    {
                        oTable.Columns.Add("LastModificationTime");
                    }
                    // If adding the third column fails, LastModificationTime is added in its
                    // place. This keeps the column count and the positions of MessageClass and
                    // UnRead unchanged.
                    try
                    {
                        if (folder.DefaultFolderType == DefaultFolderType.Event)
                        {
                            oTable.Columns.Add("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82360040");
                        }
                        else
                        {
                            oTable.Columns.Add("ReceivedTime");
                        }
                    }
                    catch
                    {
                        oTable.Columns.Add("LastModificationTime");
                    }
                    oTable.Columns.Add("MessageClass");
                    // Note and Journal folders get no UnRead column, so colCount is 4 and position
                    // 5 is never reached. unreadProperty then stays false for every row of that
                    // batch.
                    if (folder.DefaultFolderType != DefaultFolderType.Note && folder.DefaultFolderType != DefaultFolderType.Journal)
                    {
                        oTable.Columns.Add("UnRead");
                    }

                    // 1.- query for data
                    Array query = (Array)oTable.GetArray(rowcount);
                    // Walking a multi-dimensional array with its enumerator goes row by row, with
                    // the last dimension changing fastest. colPos therefore follows the column
                    // order within each row, and colCount is the number of columns.
                    System.Collections.IEnumerator enumerator = query.GetEnumerator();
                    int colPos = 1;
                    int colCount = query.GetLength(query.Rank - 1);
                    while (enumerator.MoveNext())
                    {
                        switch (colPos)
                        {
                            case 1:
                                currentEntryID = enumerator.Current.ToString();
                                break;
                            case 2:
                                // Creation time starts as the column 2 value, so a null in column
                                // 3 leaves both tuple timestamps equal.
                                lastModificationTime = creationTime = (DateTime)enumerator.Current;
                                break;
                            case 3:
                                // Column 3 overrides the creation time only when the row has a
                                // value for it.
                                if (enumerator.Current != null)
                                    creationTime = (DateTime)enumerator.Current;
                                break;
                            case 4:
                                messageClass = enumerator.Current.ToString();
                                break;
                            case 5:
                                if (enumerator.Current != null)
                                {
                                    unreadProperty = bool.Parse(enumerator.Current.ToString());
                                }
                                else
                                {
                                    unreadProperty = false;
                                }

                                break;
                        }

                        // Math.Log(colCount, colPos) is 1 only when colPos equals colCount; with
                        // colPos 1, a base of 1 gives NaN. So with 5 columns, positions 1 to 4
                        // just advance, and position 5 finishes the row and resets colPos to 1.
                        if (Math.Log(colCount, colPos) == 1)
                        {
                            colPos = 1;
                            if ((messageClass.ToUpper().StartsWith("REPORT.IPM.")) || (messageClass.ToUpper().StartsWith("IPM.TASKREQUEST")))
                            {
                                Logger.Instance.WriteLog(String.Format("Item {0} with message class {1} will not synced to the server (2).", currentEntryID, messageClass));
                                continue;
                            }

                            // Skips only in mail folders and only when an inspector item exists,
                            // so the item being edited is left out of the result.
                            if (folder.DefaultFolderType == DefaultFolderType.Mail && currentEntryID == eIid && eIid != null)
                            {
                                continue;
                            }

                            // ignoreIds comes from the database for this folder. IDs in it are
                            // logged and left out.
                            if (ignoreIds.Contains(currentEntryID))
                            {
                                Logger.Instance.WriteLog(String.Format("Item {0} will not synced to the server (2).", currentEntryID));
                                continue;
                            }

                            // Dictionary.Add throws on a repeated entry ID. That would reach the
                            // catch below, which logs and rethrows, ending the whole call.
                            hash.Add(currentEntryID, new Tuple<bool, DateTime, DateTime>(unreadProperty, lastModificationTime, creationTime));
                        }
                        else
                        {
                            colPos++;
                        }
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    // The error is logged with its stack trace and then rethrown, so the caller
                    // gets the exception, not a partial dictionary.
                    Logger.Instance.WriteLog("Exception in GetHashOfExistingItems:" + ex.Message + ex.StackTrace);
                    try
                    {
                        Logger.Instance.WriteLog("Exception in GetHashOfExistingItems:");
                    }
                    catch (Exception ex2)
                    {
                        Logger.Instance.WriteLog("Exception in GetHashOfExistingItems:" + ex2.Message + ex2.StackTrace);
                    }
                    throw;
                }
                finally
                {
                    // Runs after every batch, including skipped and failed ones, so at most one
                    // table is held at a time.
                    if (oTable != null && System.Runtime.InteropServices.Marshal.IsComObject(oTable))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(oTable);
                        oTable = null;
                    }
                }
            }

            TimeSpan duration = DateTime.Now.Subtract(start);
            Logger.Instance.WriteLog(String.Format("Duration (new version) = {0}ms", duration.TotalMilliseconds));

            return hash;
        }

        /// <summary>
        /// Reports whether the named user property exists on the item, not what it holds. Lookup
        /// errors are logged and give false.
        /// </summary>
        public bool GetBoolPropOOM(OutlookItem oItem, string propname)
        {
            bool result = false;
            Outlook.UserProperty property = null;
            try
            {
                property = oItem.UserProperties.Find(propname, System.Reflection.Missing.Value);
                if (property != null)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(String.Format("GetBoolProp, {0}", ex.Message));
            }
            if (property != null && System.Runtime.InteropServices.Marshal.IsComObject(property))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(property);
                property = null;
            }
            return result;
        }

        /// <summary>
        /// The return value says whether the property was found and read. value holds the
        /// property's content, and stays false when the property is missing or the lookup fails.
        /// </summary>
        public bool GetBoolPropOOM(OutlookItem oItem, string propname, out bool value)
        {
            bool result = false;
            value = false;
            Outlook.UserProperty property = null;
            try
            {
                property = oItem.UserProperties.Find(propname, System.Reflection.Missing.Value);
                if (property != null)
                {
                    // A non-bool Value makes this cast throw. Then the catch logs it, result stays
                    // false, and the property is still released below.
                    value = (bool)property.Value;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(String.Format("GetBoolProp, {0}", ex.Message));
            }

            if (property != null && System.Runtime.InteropServices.Marshal.IsComObject(property))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(property);
                property = null;
            }
            return result;
        }

        /// <summary>
        /// Makes user properties non-printable, adds a text property, sets it, and saves the item.
        /// It returns true only if every step, including Save, completed.
        /// </summary>
        public bool SetStringPropOOM(OutlookItem newItem, string propname, string value)
        {
            bool result = false;
            Outlook.UserProperty property = null;
            try
            {
                newItem.UserPropertyPrintable = false;
                // The two Missing.Value arguments leave the optional AddToFolderFields and
                // DisplayFormat parameters at their defaults.
                property = newItem.UserProperties.Add(propname, Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                property.Value = value;
                newItem.Save();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog("Exception in SetStringProp: " + ex.Message + ex.StackTrace);
            }
            if (property != null && System.Runtime.InteropServices.Marshal.IsComObject(property))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(property);
                property = null;
            }
            return result;
        }


        /// <summary>
        /// Returns null when the lookup throws or when the item found is not a MailItem, because
        /// the as cast yields null then.
        /// </summary>
        public Outlook.MailItem GetMessageFromIDOOM(string entryId)
        {
            Outlook.MailItem result = null;
            try
            {
                result = m_application.Session.GetItemFromID(entryId, System.Reflection.Missing.Value) as Outlook.MailItem;
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Same lookup as GetMessageFromIDOOM without a type filter. Any lookup exception gives
        /// null.
        /// </summary>
        public object GetItemFromID(string entryId)
        {
            object result = null;
            try
            {
                result = m_application.Session.GetItemFromID(entryId, System.Reflection.Missing.Value);
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// The delegate is copied under the lock and invoked outside it, so handlers that subscribe
        /// or unsubscribe during the call cannot deadlock, and a concurrent removal cannot leave a
        /// null delegate to be called.
        /// </summary>
        protected virtual void OnItemIntegrityCheck(ItemIntegrityCheckEventArgs e)
        {
            ItemIntegrityCheckHandler tmpItemIntegrityCheckEvent;
            // A delegate is immutable, so this copy keeps the handler list fixed for this raise.
            lock (m_handlerLocker)
                tmpItemIntegrityCheckEvent = m_itemIntegrityCheck;

            if (tmpItemIntegrityCheckEvent != null)
                tmpItemIntegrityCheckEvent(this, e);
        }

        /// <summary>
        /// Runs from the ignore dictionary's expiry event. It passes the expired ExpirableItem on
        /// to ItemExpired subscribers.
        /// </summary>
        private void OnIgnoredObjectExpired(object sender, ObjectExpiredEventArgs<ExpirableItem> e)
        {
            OnItemIntegrityCheck(new ItemIntegrityCheckEventArgs(e.ExpiredObject));
        }

        /// <summary>
        /// Maps a folder type to its manager. The oItem argument plays no part in the choice.
        /// </summary>
        public GenericItemManagerOOM GetProperManagerOOM(DefaultFolderType type, OutlookItem oItem = null)
        {
            switch (type)
            {
                case DefaultFolderType.Files: return m_documentItemManagerOOM;
                case DefaultFolderType.Journal: return m_journalItemManagerOOM;
                case DefaultFolderType.Task: return m_taskItemManagerOOM;
                case DefaultFolderType.Note: return m_noteItemManagerOOM;
                case DefaultFolderType.Contact: return m_contactItemManagerOOM;
                case DefaultFolderType.Event: return m_appointmentItemManagerOOM;
                // Any type not listed above, including Mail and None, falls back to the mail
                // manager.
                default:
                    return m_mailItemManagerOOM;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Take this object off the finalization queue to make sure that this object is not disposed more than once.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag follows the standard dispose pattern. The m_isDisposed guard makes
        /// repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // Release managed resources here (event handlers)
                    if (m_ignoreAddEvents != null)
                    {
                        // Unsubscribing first means entries expiring while the dictionary shuts
                        // down no longer reach OnIgnoredObjectExpired. Setting the field to null
                        // stops a second pass from touching the disposed dictionary.
                        m_ignoreAddEvents.ObjectExpired -= OnIgnoredObjectExpired;
                        m_ignoreAddEvents.Dispose();
                        m_ignoreAddEvents = null;
                    }
                }

                m_isDisposed = true;
            }
        }
    }
}
