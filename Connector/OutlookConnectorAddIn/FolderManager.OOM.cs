/*
 * Maps Outlook's COM folder objects to the connector's own Folder objects and performs folder
 * operations on them: lookup by entry ID or by slash-separated path, create, delete, rename, move,
 * empty, and reading or writing the ShowAsOutlookAB flag. Entry-ID lookups go through the static
 * m_application, which the constructor sets, so the static helpers that use it only resolve
 * folders after an instance has been built. GetFolders first fills m_defaultFolders through
 * GetDefaultFolders and then walks the tree below GetRoot, the parent of the account's delivery
 * folder. During that walk it builds a connector Folder tree, renames folders in Outlook to drop
 * slashes or avoid name clashes, and sets hidden top-level folders aside. COM objects obtained
 * along the way are mostly released in finally blocks with Marshal.ReleaseComObject, and most
 * methods catch and log failures and return null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using System.Threading;
using System.Text.RegularExpressions;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;
using System.Reflection;
using System.Runtime.InteropServices;
using Zaltavex.GarviTra.Log;
using Folder = Microsoft.Office.Interop.Outlook.Folder;
using Exception = System.Exception;


namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// Also implements IModule (Name, IsAborting, Stop) and IDisposable. Dispose only records that
    /// it ran, and this type holds no unmanaged resource of its own to free.
    /// </summary>
    public class FolderManagerOOM : IModule, IDisposable
    {
        #region Private members

        /// <summary>
        /// Static, so it is shared by every instance, and each constructor overwrites it with the
        /// same root application. If no instance exists yet, it is null: GetFolderFromID then
        /// throws inside its try, logs the error and returns null, while GetDefaultFolder swallows
        /// the failure and returns null.
        /// </summary>
        private static Application m_application;
        private bool m_isDisposed;
        /// <summary>
        /// Static lock shared by all instances. It serializes the three suggestion methods, which
        /// read or write ShowAsOutlookAB on a folder resolved inside the lock.
        /// </summary>
        private static readonly object m_locker = new object();
        /// <summary>
        /// Keys are either a default folder's own name segment, such as the Sent folder's name, or
        /// the fixed key INBOX. Values are the connector's default type. GetDefaultFolders fills
        /// the map, and GetSubfolders, GetFolder and DeleteFolder consult it. Until GetFolders has
        /// run, the map is empty: no folder is flagged as default and the default-folder guard in
        /// DeleteFolder cannot trigger.
        /// </summary>
        private Dictionary<string, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType> m_defaultFolders;
        /// <summary>
        /// Backs DoLog, which the instance methods use. The static methods write to the global
        /// logger instance directly.
        /// </summary>
        private Zaltavex.GarviTra.Log.Logger.Helper m_log = new Zaltavex.GarviTra.Log.Logger.Helper("FolderManager");
        #endregion

        #region Retrieve functions
        /// <summary>
        /// Exposes the shared static lock, so derived classes can serialize on the same object as
        /// the suggestion methods.
        /// </summary>
        protected static object Locker
        {
            get { return m_locker; }
        }

        public FolderManagerOOM()
        {
            // Overwrites the shared static reference. Every static lookup that goes through
            // m_application depends on this assignment having run at least once.
            m_application = RootObjectsManagerOOM.Instance.Application;
            m_defaultFolders = new Dictionary<string, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType>();
        }

        /// <summary>
        /// Returns true when the folder resolves and no exception occurs, whether or not anything
        /// changed. The out value change is true only when the flag differed and was written. For
        /// example, if the flag is already true and value is true, the method returns true and
        /// change is false. If the folder is not found or an exception is thrown, it returns false,
        /// and change stays false unless the write itself succeeded first.
        /// </summary>
        public bool SetFolderShowAsAB(string outlookId, bool value, out bool change)
        {
            Folder folder = null;
            change = false;
            try
            {
                folder = GetFolderFromID(outlookId);
                if (null == folder)
                {
                    return false;
                }

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority,
                   string.Format("Folder manager: Set folder show as AB with id={0} from Outlook!", folder.EntryID));

                // Writes only when the value differs, so change reports an actual modification and
                // an unchanged folder is not written back.
                if (value != folder.ShowAsOutlookAB)
                {
                    folder.ShowAsOutlookAB = value;
                    change = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Set folder show as AB {0} failed due to {1} - {2}", outlookId, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                // The folder came from GetFolderFromID and is owned here, so it is released
                // whether the method returns early, succeeds or fails.
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }
            }
        }

        /// <summary>
        /// Inverts ShowAsOutlookAB on the matching Outlook folder while holding the shared lock. A
        /// folder that cannot be resolved is logged and left alone. Any exception is logged and not
        /// rethrown, and that includes the one thrown when the folder argument itself is null.
        /// </summary>
        public static void SwitchShowInSuggestions(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            Folder o = null;
            try
            {
                lock (Locker)
                {
                    o = GetFolderFromID(folder.OutlookId);
                    if (o != null)
                    {
                        o.ShowAsOutlookAB = !o.ShowAsOutlookAB;
                    }
                    else
                    {
                        GarviTra.Log.Logger.Instance.WriteLog("Unable to switch suggestions, because folder is null.");
                    }
                }
            }
            catch (Exception ex)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to switch suggestions", ex);
            }
            finally
            {
                if ((o != null) && Marshal.IsComObject(o))
                {
                    Marshal.ReleaseComObject(o);
                }
            }
        }

        /// <summary>
        /// Writes val to ShowAsOutlookAB under the shared lock. When no Outlook folder matches the
        /// id, the assignment throws, and the catch only logs it, so the caller gets no signal that
        /// nothing was set.
        /// </summary>
        public static void SetShowInSuggestionsStatus(Zaltavex.OutlookConnectorObjects.Objects.Folder folder, bool val)
        {
            Folder o = null;
            try
            {
                lock (Locker)
                {
                    o = GetFolderFromID(folder.OutlookId);
                    o.ShowAsOutlookAB = val;
                }
            }
            catch (Exception ex)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to set suggestions", ex);
            }
            finally
            {
                if ((o != null) && Marshal.IsComObject(o))
                {
                    Marshal.ReleaseComObject(o);
                }
            }
        }

        /// <summary>
        /// Returns false both when the flag is cleared and when the folder could not be read,
        /// because b starts as false and any exception is only logged. A false result therefore
        /// does not prove the flag is off.
        /// </summary>
        public static bool GetShowInSuggestionsStatus(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            bool b = false;
            Folder o = null;
            try
            {
                lock (Locker)
                {
                    o = GetFolderFromID(folder.OutlookId);
                    b = o.ShowAsOutlookAB;
                }
            }
            catch (Exception ex)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to get suggestions", ex);
            }
            finally
            {
                if ((o != null) && Marshal.IsComObject(o))
                {
                    Marshal.ReleaseComObject(o);
                }
            }
            return b;
        }

        /// <summary>
        /// Find the folder in Outlook
        /// </summary>
        /// <param name="folder">The folder to find</param>
        /// <returns>The reference of the folder if found, otherwise null</returns>
        public Folder FindFolder(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            // A null argument returns null without logging. The returned COM object is not
            // released here, so releasing it falls to the caller.
            Folder oFolder = null;
            if (folder != null)
            {

                DoLog(GarviTra.Log.LogLevel.DebugPriority, "FindFolder by Outlook ID: " + folder.Name);
                oFolder = GetFolderFromID(folder.OutlookId);

            }
            return oFolder;
        }

        /// <summary>
        /// Resolves a slash-separated path starting at the store root. For example,
        /// INBOX/Projects/Alpha first matches the Inbox by its real Outlook name, then Projects,
        /// then Alpha. The root is released in the finally block after the recursive search has
        /// finished. If the delivery folder cannot be read, GetRoot throws before the try block is
        /// entered.
        /// </summary>
        public Folder FindFolder(string folderName)
        {
            DoLog(GarviTra.Log.LogLevel.DebugPriority, "FindFolder by name: " + folderName);

            Folder root = GetRoot();

            try
            {
                return this.FindFolder(folderName, root);
            }
            finally
            {
                if (root != null && Marshal.IsComObject(root))
                {
                    Marshal.ReleaseComObject(root);
                }
            }
        }

        /// <summary>
        /// Any failure, such as an unknown entry ID, a result that is not a Folder, or a null
        /// application, is logged and turned into null. The caller owns the returned object and
        /// must release it.
        /// </summary>
        public static Folder GetFolderFromID(string entryId)
        {
            Folder p = null;
            try
            {
                p = (Folder)m_application.Session.GetFolderFromID(entryId);
            }
            catch (Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("GetFolderFromID failed: {0}; {1}", ex.Message, ex.StackTrace));
                p = null;
            }
            return p;
        }

        /// <summary>
        /// Checks only that the entry ID resolves to a Folder. It resolves through m_application
        /// directly rather than through GetFolderFromID, logs through DoLog, and releases the
        /// resolved object right away.
        /// </summary>
        public bool CheckFolderFromId(string outlookId)
        {
            bool bRes = false;
            Folder folder = null;

            try
            {
                folder = (Folder)m_application.Session.GetFolderFromID(outlookId);
                bRes = (folder != null);
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("CheckFolderFromID failed: {0}; {1}", ex.Message, ex.StackTrace));
                bRes = false;
            }
            finally
            {
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }
            }

            return bRes;
        }

        /// <summary>
        /// Unlike GetFolderFromID, this method swallows failures silently. A mailbox without that
        /// kind of default folder simply yields null.
        /// </summary>
        public static Folder GetDefaultFolder(OlDefaultFolders defaultFolder)
        {
            Folder p = null;
            try
            {
                p = (Folder)m_application.Session.GetDefaultFolder(defaultFolder);
            }
            catch (Exception)
            {
                p = null;
            }
            return p;
        }

        /// <summary>
        /// The root is taken to be the parent of the account's delivery folder, so the top-level
        /// mail folders are its children. There is no try block here, so a failure to resolve the
        /// delivery folder propagates to the caller.
        /// </summary>
        public static Folder GetRoot()
        {
            string strDeliveryID = RootObjectsManagerOOM.Instance.Account.DeliveryFolderID;
            Folder oRoot = (Folder)RootObjectsManagerOOM.Instance.Session.GetFolderFromID(strDeliveryID).Parent;

            return oRoot;
        }

        /// <summary>
        /// INBOX
        /// </summary>
        /// <returns>Reference of the INBOX folder</returns>
        public static Folder GetInbox()
        {
            return FolderManagerOOM.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
        }

        /// <summary>
        /// OUTBOX
        /// </summary>
        /// <returns>Reference of the OUTBOX folder</returns>
        public static Folder GetOutbox()
        {
            return FolderManagerOOM.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
        }

        /// <summary>
        /// DRAFTS
        /// </summary>
        /// <returns>Reference of the DRAFTS folder</returns>
        public static Folder GetDraft()
        {
            return FolderManagerOOM.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
        }

        /// <summary>
        /// GetRootEntryId
        /// </summary>
        public string GetRootEntryId()
        {
            // Each call resolves a fresh root and releases it inside GetFolderEntryId. FindFolder
            // and GetDisplayPath call this at every step, so each step costs a new Outlook lookup.
            return GetFolderEntryId(GetRoot(), true);
        }

        /// <summary>
        /// GetInboxEntryId
        /// </summary>
        public static string GetInboxEntryId()
        {
            // Like the other entry-ID getters below, it resolves the folder anew and releases it
            // before returning. It returns null if the folder cannot be obtained.
            return GetFolderEntryId(GetInbox(), true);
        }

        /// <summary>
        /// GetOutboxEntryId
        /// </summary>
        public static string GetOutboxEntryId()
        {
            return GetFolderEntryId(GetOutbox(), true);
        }

        /// <summary>
        /// GetDraftEntryId
        /// </summary>
        public static string GetDraftEntryId()
        {
            return GetFolderEntryId(GetDraft(), true);
        }

        /// <summary>
        /// True only when the Inbox resolves and reports more than zero unread items. Any failure
        /// is logged and reported as false.
        /// </summary>
        public static bool InboxHasNewMails()
        {
            bool bRes = false;
            Folder folder = null;

            try
            {
                folder = FolderManagerOOM.GetInbox() as Folder;
                if (folder != null)
                {
                    bRes = folder.UnReadItemCount > 0;
                }
            }
            catch (Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("InboxHasNewMails failed: {0}; {1}", ex.Message, ex.StackTrace));
                bRes = false;
            }
            finally
            {
                if (null != folder && System.Runtime.InteropServices.Marshal.IsComObject(folder))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
            }

            return bRes;
        }

        /// <summary>
        /// Returns the folder's display name as Outlook shows it, or null if it cannot be read.
        /// FindFolder uses this to turn the fixed segment INBOX into the Inbox's actual name.
        /// </summary>
        public static string GetDefaultFolderName(OlDefaultFolders defaultFolder)
        {
            string strId = null;
            Folder folder = null;

            try
            {
                folder = FolderManagerOOM.GetDefaultFolder(defaultFolder) as Folder;
                if (folder != null)
                {
                    strId = folder.Name;
                }
            }
            catch (Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.Error, string.Format("GetInboxId failed: {0}; {1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }
            }

            return strId;
        }

        /// <summary>
        /// The returned object is a new, empty connector Folder with no path of its own, and the
        /// top-level Outlook folders become its subfolders. Hidden top-level folders go into the
        /// out dictionary instead, keyed by lowercase path. If the root is null, the result has no
        /// subfolders. An exception from GetSubfolders propagates out of this method after the root
        /// has been released.
        /// </summary>
        public Zaltavex.OutlookConnectorObjects.Objects.Folder GetFolders(out Dictionary<string, Zaltavex.OutlookConnectorObjects.Objects.Folder> hiddenFoldersPathHash)
        {
            Zaltavex.OutlookConnectorObjects.Objects.Folder iwRoot = new Zaltavex.OutlookConnectorObjects.Objects.Folder();
            hiddenFoldersPathHash = new Dictionary<string, Zaltavex.OutlookConnectorObjects.Objects.Folder>();

            // This must run before the walk, because GetSubfolders decides IsDefault and the
            // default type by looking up each display path in m_defaultFolders.
            GetDefaultFolders();

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.DebugPriority, "Starting subfolders acquire");

            Folder outlookRoot = GetRoot();

            try
            {
                if (outlookRoot != null)
                {
                    GetSubfolders(outlookRoot, iwRoot, hiddenFoldersPathHash);
                }
            }
            finally
            {
                if (outlookRoot != null && Marshal.IsComObject(outlookRoot))
                {
                    Marshal.ReleaseComObject(outlookRoot);
                }
            }

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.DebugPriority, "Subfolders acquire ended");

            return iwRoot;
        }

        /// <summary>
        /// Only these five item types map to a specific kind. Every other item type, mail items
        /// included, maps to Mail. The Inbox, Drafts, Sent, Trash, Spam, Outbox and Rss kinds never
        /// come from here; they only come from m_defaultFolders.
        /// </summary>
        public static Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType ConvertFolderType(OlItemType type)
        {
            switch (type)
            {
                case OlItemType.olContactItem:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Contact;
                    }
                case OlItemType.olAppointmentItem:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Event;
                    }
                case OlItemType.olTaskItem:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Task;
                    }
                case OlItemType.olNoteItem:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Note;
                    }
                case OlItemType.olJournalItem:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Journal;
                    }
                default:
                    {
                        return Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Mail;
                    }
            }
        }

        /// <summary>
        /// Applies DisplayFolder with the same hide value to every archive folder the database
        /// returns. With the default false, the MAPI property at that tag is written as false.
        /// </summary>
        public static void DisplayArchiveFolder(bool hide = false)
        {
            List<Zaltavex.OutlookConnectorObjects.Objects.Folder> archiveFolders = RootObjectsManagerOOM.Instance.Database.GetArchiveFolders();
            foreach (Zaltavex.OutlookConnectorObjects.Objects.Folder folder in archiveFolders)
            {
                FolderManagerOOM.DisplayFolder(folder, hide);
            }
        }

        /// <summary>
        /// Writes hide into the MAPI property at that tag and makes sure the user-defined property
        /// ArchiveFolderType exists. GetSubfolders keeps a top-level folder visible when it carries
        /// that property, even if the tag reads true. There is no try block here, so COM failures
        /// reach the caller.
        /// </summary>
        public static void DisplayFolder(Zaltavex.OutlookConnectorObjects.Objects.Folder folder, bool hide = false)
        {
            Folder outlookFolder = RootObjectsManagerOOM.Instance.Session.GetFolderFromID(folder?.OutlookId) as Folder;
            if (outlookFolder != null)
            {
                outlookFolder.PropertyAccessor.SetProperty(
                    "http://schemas.microsoft.com/mapi/proptag/0x10F4000B", hide);

                // The property is added only when it is not already present.
                if (null == outlookFolder.UserDefinedProperties.Find("ArchiveFolderType"))
                {
                    outlookFolder.UserDefinedProperties.Add("ArchiveFolderType", OlUserPropertyType.olText);
                }

                if (Marshal.IsComObject(outlookFolder)) Marshal.ReleaseComObject(outlookFolder);
                outlookFolder = null;
            }
        }

        #endregion

        #region Manipulation functions
        /// <summary>
        /// Creates a mail-type folder under the Inbox, sets the MAPI property at that tag to true,
        /// and then moves the folder under the root. The method returns the new folder only after a
        /// successful move. A failure at any step, or a null root, leads to a logged error or a
        /// plain return of null.
        /// </summary>
        public Folder CreateHiddenFolder(string folderName)
        {
            Folder root = null;
            try
            {
                Folder newFolder = (Folder)FolderManagerOOM.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Folders.
                                    Add(folderName, OlDefaultFolders.olFolderInbox);

                newFolder.PropertyAccessor.SetProperty(
                    "http://schemas.microsoft.com/mapi/proptag/0x10F4000B", true);

                root = GetRoot();
                if (root != null)
                {
                    newFolder.MoveTo(root);
                    return newFolder;
                }
            }
            catch (Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.Error,
                    string.Format("Unable to create hidden folder, {0}, {1}", folderName, ex.Message));
            }
            finally
            {
                if (root != null && Marshal.IsComObject(root))
                {
                    Marshal.ReleaseComObject(root);
                }
            }
            return null;
        }
        #endregion

        #region Add, delete, rename, move and empty folder

        /// <summary>
        /// An empty or null parent ID means the root. On success the method returns the new
        /// folder's entry ID. It returns null when the parent cannot be resolved, when Outlook
        /// throws, or when folderType matches no case.
        /// </summary>
        public string AddFolderFromId(string outlookParentId, string childFolderName, DefaultFolderType folderType)
        {
            Folder parentFolder = null;
            Folder addedFolder = null;

            try
            {
                if (String.IsNullOrEmpty(outlookParentId))
                {
                    parentFolder = GetRoot();
                }
                else
                {
                    parentFolder = GetFolderFromID(outlookParentId);
                }
                if (null == parentFolder)
                {
                    return null;
                }

                // Files, Mail and Rss all create mail-type folders. The other enum values, such as
                // Inbox, Drafts, Sent, Trash, Spam and Outbox, match no case, so addedFolder stays
                // null and the method returns null.
                switch (folderType)
                {
                    case DefaultFolderType.Contact:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderContacts) as Folder;
                        break;
                    case DefaultFolderType.Event:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderCalendar) as Folder;
                        break;
                    case DefaultFolderType.Files:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderInbox) as Folder;
                        break;
                    case DefaultFolderType.Journal:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderJournal) as Folder;
                        break;
                    case DefaultFolderType.Mail:
                    case DefaultFolderType.Rss:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderInbox) as Folder;
                        break;
                    case DefaultFolderType.Note:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderNotes) as Folder;
                        break;
                    case DefaultFolderType.Task:
                        addedFolder = parentFolder.Folders.Add(childFolderName, OlDefaultFolders.olFolderTasks) as Folder;
                        break;
                }

                if (null == addedFolder)
                {
                    return null;
                }

                return addedFolder.EntryID;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Add folder {0} to {1} failed due to {2} - {3}", childFolderName, outlookParentId, ex.Message, ex.StackTrace));
                return null;
            }
            finally
            {
                // Both the parent and the created folder are owned here. Only the entry ID string
                // leaves the method, so both COM objects are released.
                if (null != parentFolder && Marshal.IsComObject(parentFolder))
                {
                    Marshal.ReleaseComObject(parentFolder);
                    parentFolder = null;
                }
                if (null != addedFolder && Marshal.IsComObject(addedFolder))
                {
                    Marshal.ReleaseComObject(addedFolder);
                    addedFolder = null;
                }
            }
        }

        /// <summary>
        /// Takes a slash path in the form FindFolder accepts. An empty name throws inside the try,
        /// so it is logged and the method returns false. A path that does not resolve returns true,
        /// because there is nothing to delete. The default-folder guard compares the whole path
        /// string with the keys of m_defaultFolders, so it only catches a single-segment name or
        /// INBOX.
        /// </summary>
        public bool DeleteFolder(string folderName)
        {
            Folder f = null;
            try
            {
                if (folderName.Length == 0)
                {
                    throw new System.Exception("Empty folder name!");
                }

                // Find the path in Outlook
                f = this.FindFolder(folderName);
                if (f == null)
                {
                    return true;
                }
                if (this.m_defaultFolders.ContainsKey(folderName))
                {
                    throw new System.Exception("Try to delete default folder!");
                }

                Logger.Instance.WriteLog("DELETE OUTLOOK FOLDER:" + folderName + " / " + f.EntryID);

                // Looks up the connector's record by entry ID so it can be flagged before Outlook
                // deletes the folder.
                Zaltavex.OutlookConnectorObjects.Objects.Folder folder = RootObjectsManagerOOM.Instance.Database.GetFolder(f.EntryID);

                // Goes through the shared manager instance rather than this one. The flag is set
                // on the service folder entry for this entry ID, and ForceDelete(Folder) reads it
                // back by the same entry ID.
                RootObjectsManagerOOM.Instance.FolderManagerOOM.SetForceDelete(folder, true);
                f.Delete();

                try
                {
                    // A second Delete is attempted on the same object. If it throws, the catch
                    // only logs that the folder has been deleted permanently, and the method still
                    // returns true.
                    f.Delete();
                }
                catch
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("OUTLOOK FOLDER {0}/{1} have been deleted permanently", folderName, f.EntryID));
                }

                return true;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Delete folder {0} failed due to {1} - {2}", folderName, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (null != f && Marshal.IsComObject(f))
                {
                    Marshal.ReleaseComObject(f);
                    f = null;
                }
            }
        }

        /// <summary>
        /// Tries up to three times, sleeping 2000 ms after each of the first two failures. For
        /// example, if attempt 1 throws and attempt 2 succeeds, the method returns true after about
        /// a 2 s wait, and the longest possible wait is 4 s. An entry ID that does not resolve
        /// leaves bRes false, with only GetFolderFromID's log entry.
        /// </summary>
        public bool DeleteFolderFromId(string outlookId)
        {
            bool bRes = false;
            Folder f = null;

            try
            {
                // Find the path in Outlook
                f = GetFolderFromID(outlookId);
                string folderName = f != null ? f.Name : null;
                if (null != f)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority,
                         string.Format("Folder manager: Delete folder with id={0} from Outlook!", f.EntryID));

                    // Each attempt reads the name and entry ID anew for logging, because the same
                    // COM object is used across attempts.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            string folderNameToDelete = f.Name;
                            string folderId = f.EntryID;

                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority,
                                string.Format("Folder manager: {0}. attempt to delete folder.", i + 1));

                            f.Delete();

                            try
                            {
                                f.Delete();
                            }
                            catch
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("OUTLOOK FOLDER {0}/{1} have been deleted permanently", folderNameToDelete, folderId));
                            }

                            bRes = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // i equal to 2 is the third and last attempt. Its failure is logged as
                            // an error, with the database's full path when the folder is known
                            // there, and bRes stays false.
                            if (2 == i)
                            {
                                Zaltavex.OutlookConnectorObjects.Objects.Folder folder = RootObjectsManagerOOM.Instance.Database.GetFolder(outlookId);
                                if (null == folder)
                                {
                                    this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Delete folder {0} failed due to {1} - {2}", outlookId, ex.Message, ex.StackTrace));
                                }
                                else
                                {
                                    this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Delete folder {0} ({1}) failed due to {2} - {3}", outlookId, folder.FullPath, ex.Message, ex.StackTrace));
                                }
                            }
                            else
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.DebugPriority,
                                    string.Format("Folder manager: MAPI provider is busy."));
                                Thread.Sleep(2000);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Zaltavex.OutlookConnectorObjects.Objects.Folder folder = RootObjectsManagerOOM.Instance.Database.GetFolder(outlookId);
                if (null == folder)
                {
                    this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Retrieving folder {0} failed due to {1} - {2}", outlookId, ex.Message, ex.StackTrace));
                }
                else
                {
                    this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Retrieving folder {0} ({1}) failed due to {2} - {3}", outlookId, folder.FullPath, ex.Message, ex.StackTrace));
                }
                bRes = false;
            }
            finally
            {
                if (null != f && Marshal.IsComObject(f))
                {
                    Marshal.ReleaseComObject(f);
                    f = null;
                }
            }

            return bRes;
        }

        /// <summary>
        /// There is no catch block here, so a COM failure reaches the caller. Only the resolved
        /// folder is released. The method returns false for an empty name or a path that does not
        /// resolve. It returns true only when, afterwards, the folder has no items and, if
        /// requested, no subfolders. A null name throws NullReferenceException.
        /// </summary>
        public bool EmptyFolder(string folderName, bool deleteSubfolders)
        {
            Folder f = null;
            Microsoft.Office.Interop.Outlook.Items items;
            try
            {
                if (folderName.Length == 0)
                {
                    return false;
                }

                // Find the path in Outlook
                f = this.FindFolder(folderName);
                if (f == null)
                {
                    return false;
                }

                // Get the IDs of the items
                items = m_application.Session.GetFolderFromID(f.EntryID).Items;

                // Delete items in the folder
                while (items.Count > 0)
                {
                    // Outlook collections are 1-based, and removing an entry shifts the rest down.
                    // Removing index 1 until Count reaches 0 therefore clears them all: with three
                    // items, Remove(1) runs three times.
                    items.Remove(1);
                }
                if (deleteSubfolders)
                {
                    Logger.Instance.WriteLog("DELETE OUTLOOK SUBFOLDERS:" + folderName + " / " + f.EntryID);
                    Microsoft.Office.Interop.Outlook.Folders subfolders = m_application.Session.GetFolderFromID(f.EntryID).Folders;
                    // Delete subfolders
                    while (subfolders.Count > 0)
                    {
                        subfolders.Remove(1);
                    }
                }

                // The result is confirmed through the originally found object's own collections,
                // so a removal that left anything behind yields false.
                if (f.Items.Count != 0 || (deleteSubfolders && f.Folders.Count != 0))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            finally
            {
                if (null != f && Marshal.IsComObject(f))
                {
                    Marshal.ReleaseComObject(f);
                }
            }
        }

        /// <summary>
        /// Removes the items only and leaves subfolders in place. An unresolved ID returns false,
        /// and so does any exception, which is logged. Success is not checked again after the loop.
        /// </summary>
        public bool EmptyFolderFromId(string outlookId)
        {
            Folder folder = null;
            Microsoft.Office.Interop.Outlook.Items items;

            try
            {
                folder = GetFolderFromID(outlookId);
                if (null == folder)
                {
                    return false;
                }

                // Get the IDs of the items
                items = m_application.Session.GetFolderFromID(folder.EntryID).Items;

                // Delete items in the folder
                while (items.Count > 0)
                {
                    items.Remove(1);
                }

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority,
                         "Folder manager: Empty folder: " + folder.Name + " / " + folder.EntryID);



                return true;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Empty folder {0} failed due to {1} - {2}", outlookId, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }
            }
        }

        public bool RenameFolderFromId(string outlookId, string folderName)
        {
            Folder folder = null;

            try
            {
                folder = GetFolderFromID(outlookId);
                if (null == folder)
                {
                    return false;
                }
                // The new name is written as a raw MAPI property at that tag rather than through
                // the Name property. It is not trimmed or stripped of slashes the way
                // GetSubfolders does with names it reads.
                folder.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x3001001F", folderName);
                return true;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Rename folder {0} failed due to {1} - {2}", outlookId, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }
            }
        }

        /// <summary>
        /// Identical source and target IDs return true without touching Outlook. An empty parent ID
        /// means the root. A failure in MoveTo returns false without logging, while failures
        /// elsewhere are logged through DoLog.
        /// </summary>
        public bool MoveFolderFromId(string outlookId, string outlookParentId)
        {
            if (outlookId == outlookParentId)
            {
                return true;
            }

            Folder folder = null;
            Folder parentFolder = null;

            try
            {
                folder = GetFolderFromID(outlookId);
                if (null == folder)
                {
                    return false;
                }

                if (String.IsNullOrEmpty(outlookParentId))
                {
                    parentFolder = GetRoot();
                }
                else
                {
                    parentFolder = GetFolderFromID(outlookParentId);
                }

                if (null == parentFolder)
                {
                    return false;
                }

                try
                {
                    folder.MoveTo(parentFolder);
                }
                catch
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("Move folder {0} to {1} failed due to {2} - {3}", outlookId, outlookParentId, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                    folder = null;
                }

                if (null != parentFolder && Marshal.IsComObject(parentFolder))
                {
                    Marshal.ReleaseComObject(parentFolder);
                    parentFolder = null;
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Splits at the last slash. For example, A/B/C gives parent A/B and child C, and C alone
        /// gives an empty parent and child C. A leading slash sits at index 0, which is not greater
        /// than 0, so /C gives an empty parent and child /C. A null name throws.
        /// </summary>
        public void GetParentChildFolderName(string folderName, out string parentFolderName, out string childFolderName)
        {
            int idx;

            if ((idx = folderName.LastIndexOf('/')) > 0)
            {
                parentFolderName = folderName.Substring(0, idx);
                childFolderName = folderName.Substring(idx + 1);
            }
            else
            {
                parentFolderName = "";
                childFolderName = folderName;
            }
        }

        /// <summary>
        /// Depth-first walk that appends every non-empty Folders collection, and returns the same
        /// list it was given. With no start folder it begins at the default store's root. For
        /// example, for root{A{B}} it adds root.Folders and then A.Folders; B has no children, so
        /// nothing is added for it.
        /// </summary>
        public List<Folders> GetListsOutlookParentFolders(List<Folders> outlookFolders, Folder folder = null)
        {
            if (folder == null)
            {
                folder = (Folder)RootObjectsManagerOOM.Instance.Session.DefaultStore.GetRootFolder();
            }
            if (folder.Folders.Count > 0)
            {
                outlookFolders.Add(folder.Folders);
                foreach (Folder f in folder.Folders)
                {
                    outlookFolders = GetListsOutlookParentFolders(outlookFolders, f);
                }
            }
            return outlookFolders;
        }

        /// <summary>
        /// Prepends each ancestor's name, climbing through Parent until the root's entry ID is
        /// reached, and writes the Inbox as INBOX. For example, called with the Inbox and Clients,
        /// it gives INBOX/Clients. Each step resolves the root and the Inbox again to compare entry
        /// IDs.
        /// </summary>
        public string GetDisplayPath(Folder oFolder, string displayPath)
        {
            if (oFolder.EntryID != this.GetRootEntryId())
            {
                string parentFolderName = oFolder.Name;
                if (GetInboxEntryId() == oFolder.EntryID)
                {
                    parentFolderName = "INBOX";
                }
                displayPath = parentFolderName + "/" + displayPath;
                return GetDisplayPath((Folder)oFolder.Parent, displayPath);
            }
            return displayPath;
        }

        /// <summary>
        /// Builds one connector Folder for a single Outlook folder. Its Parent is looked up in the
        /// database by the parent's entry ID. Unlike GetSubfolders, it does not resolve name
        /// clashes, skip hidden folders or recurse. Any exception is logged and yields null.
        /// </summary>
        public Zaltavex.OutlookConnectorObjects.Objects.Folder GetFolder(Folder oFolder)
        {
            Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType dft;

            Zaltavex.OutlookConnectorObjects.Objects.Folder iwFolder = new Zaltavex.OutlookConnectorObjects.Objects.Folder();

            try
            {
                try
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.ExtendPriority, string.Format("Acquiring {0}", oFolder.Name));
                }
                catch (Exception ex)
                {
                    this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("GetSubfolders failed: {0}; {1}", ex.Message, ex.StackTrace));
                    return null;
                }



                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("I found folder {0}", oFolder.Name));


                iwFolder.OutlookId = oFolder.EntryID;




                if (GetInboxEntryId() == oFolder.EntryID)
                {
                    iwFolder.DisplayPath = "INBOX";
                    iwFolder.DisplayName = "INBOX";
                }
                else
                {
                    // Slash is the path separator used in DisplayPath and FindFolder, so both
                    // slash kinds are replaced after trimming. For example, a folder named Q1/Q2
                    // followed by a space becomes Q1_Q2.
                    string name = oFolder.Name.Trim();

                    name = name.Replace('/', '_');
                    name = name.Replace('\\', '_');

                    try
                    {
                        // The sanitized name is written back to Outlook so that later path lookups
                        // can match it. If the rename fails, the folder keeps its old Outlook name
                        // and the connector still uses the sanitized one.
                        oFolder.Name = name;
                    }
                    catch
                    {

                    }

                    // Normalize produces Unicode form C, so names that look the same but use
                    // different code point sequences compare equal.
                    iwFolder.DisplayName = name.Normalize();
                    iwFolder.DisplayPath = iwFolder.DisplayName;
                    if (oFolder.Parent != null)
                    {
                        Folder parentFolder = (Folder)oFolder.Parent;
                        iwFolder.DisplayPath = GetDisplayPath(parentFolder, name);
                        iwFolder.Parent = RootObjectsManagerOOM.Instance.Database.GetFolder(parentFolder.EntryID);
                    }
                }

                iwFolder.OutlookDisplayPath = iwFolder.DisplayPath;
                iwFolder.OutlookDisplayName = iwFolder.DisplayName;

                iwFolder.DefaultFolderType = ConvertFolderType(oFolder.DefaultItemType);

                // Keys in m_defaultFolders are single name segments or INBOX, so only the Inbox or
                // a folder whose whole path is one segment can match here. A match overrides the
                // item-type mapping and marks the folder as a default folder.
                if (this.m_defaultFolders.TryGetValue(iwFolder.DisplayPath, out dft))
                {
                    iwFolder.DefaultFolderType = dft;
                    iwFolder.IsDefault = true;
                }
                else
                {
                    iwFolder.IsDefault = false;
                }

            }
            catch (System.Exception ex)
            {
                string folder = "";
                string parentFolder = "";

                try
                {
                    folder = oFolder.Name;
                    parentFolder = ((Folder)oFolder.Parent).Name;
                }
                catch (Exception)
                {
                    // ignore
                }

                if (string.IsNullOrEmpty(parentFolder))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(
                        GarviTra.Log.LogLevel.Error,
                        string.Format("Exception in GetFolder of {0} -> {1} {2} {3}", parentFolder, folder, ex.Message, ex.StackTrace));
                }

                return null;
            }
            finally
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.ExtendPriority, string.Format("Disposing {0}", oFolder.Name));
            }
            return iwFolder;
        }

        /// <summary>
        /// Looks up the service folder entry by the Outlook entry ID and returns its flag. Any
        /// failure, such as a missing entry, yields false.
        /// </summary>
        public bool ForceDelete(Folder oFolder)
        {
            try
            {
                ServiceFolderObject serviceFolder = RootObjectsManagerOOM.Instance.FolderCollection[oFolder.EntryID];
                return serviceFolder.ForceDelete;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the service folder entry keyed by the folder's Outlook ID for forced deletion. Any
        /// failure, such as no entry for that ID, is swallowed silently.
        /// </summary>
        public void SetForceDelete(Zaltavex.OutlookConnectorObjects.Objects.Folder oFolder, bool force = false)
        {
            try
            {
                ServiceFolderObject serviceFolder = RootObjectsManagerOOM.Instance.FolderCollection[oFolder.OutlookId];
                serviceFolder.ForceDelete = true;
            }
            catch
            {
            }
        }
        #endregion

        #region Private helpers

        /// <summary>
        /// Get the default MAPI folders
        /// </summary>
        private void GetDefaultFolders()
        {
            // Rebuilds m_defaultFolders from scratch by asking the session for every
            // OlDefaultFolders value. Values the switch does not list are ignored. A value whose
            // folder is missing or unreadable, or whose key already exists so that Add throws, is
            // logged and skipped without stopping the loop.
            Folder folder = null;

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority, "GetDefaultFolders started");

            m_defaultFolders.Clear();

            foreach (OlDefaultFolders folderType in Enum.GetValues(typeof(OlDefaultFolders)))
            {
                try
                {
                    // Note: This can properly throw an exception if the mailbox doesn't have a folder of the specified type
                    folder = (Folder)m_application.Session.GetDefaultFolder(folderType);

                    // The key is the folder's own segment of its FolderPath. For example, with
                    // \\Mailbox\Sent Items and parent \\Mailbox, whose length is 9, the substring
                    // starts at 10 and gives Sent Items.
                    string name = folder.FolderPath.Substring(((Folder)folder.Parent).FolderPath.Length + 1);

                    switch (folderType)
                    {
                        case OlDefaultFolders.olFolderInbox:
                            // The Inbox key is the fixed string INBOX, matching the display path
                            // that GetSubfolders and GetFolder assign to the Inbox, whatever its
                            // real name.
                            m_defaultFolders.Add("INBOX", Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Inbox);
                            break;
                        case OlDefaultFolders.olFolderDrafts:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Drafts);
                            break;
                        case OlDefaultFolders.olFolderOutbox:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Outbox);
                            break;
                        case OlDefaultFolders.olFolderSentMail:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Sent);
                            break;
                        case OlDefaultFolders.olFolderDeletedItems:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Trash);
                            break;
                        case OlDefaultFolders.olFolderJunk:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Spam);
                            break;
                        case OlDefaultFolders.olFolderRssFeeds:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Rss);
                            break;
                        case OlDefaultFolders.olFolderContacts:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Contact);
                            break;
                        case OlDefaultFolders.olFolderTasks:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Task);
                            break;
                        case OlDefaultFolders.olFolderCalendar:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Event);
                            break;
                        case OlDefaultFolders.olFolderNotes:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Note);
                            break;
                        case OlDefaultFolders.olFolderJournal:
                            m_defaultFolders.Add(name, Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Journal);
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.Error,
                        string.Format("GetDefaultFolder failed: {0}; {1}; {2}", folderType.ToString(), ex.Message, ex.StackTrace));
                }
                finally
                {
                    if (null != folder && Marshal.IsComObject(folder))
                    {
                        Marshal.ReleaseComObject(folder);
                        folder = null;
                    }
                }
            }
            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("GetDefaultFolders finished");
        }

        /// <summary>
        /// Recursively copies the children of outlookFolder into folder. Top-level folders flagged
        /// as hidden are recorded in hiddenFoldersPathHash and skipped. Names are sanitized and, on
        /// a clash, given a numeric suffix. Any exception is logged and rethrown, so one failing
        /// folder aborts the whole walk.
        /// </summary>
        private void GetSubfolders(Folder outlookFolder, Zaltavex.OutlookConnectorObjects.Objects.Folder folder, Dictionary<string, Zaltavex.OutlookConnectorObjects.Objects.Folder> hiddenFoldersPathHash)
        {
            Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType dft;

            // Set when writing the sanitized name back to Outlook throws. Once set, the renaming
            // step for clashing names below is skipped.
            bool hideFolder = false;
            try
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Getting subfolders of folder {0}, I should find {1} items", outlookFolder.Name, outlookFolder.Folders.Count));
            }
            catch (System.Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.Error,
                    string.Format("Getting subfolders failed {0}", ex.Message));
            }

            // Each child COM object is released in the finally block below, including when the
            // child is skipped with continue or an error is rethrown.
            foreach (Folder oFolder in outlookFolder.Folders)
            {
                try
                {
                    try
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.ExtendPriority,
                            string.Format("Acquiring {0}", oFolder.Name));
                    }
                    catch (System.Exception ex)
                    {
                        this.DoLog(GarviTra.Log.LogLevel.Error, string.Format("GetSubfolders failed: {0}; {1}", ex.Message, ex.StackTrace));
                        // A child whose name cannot be read is skipped entirely. Because continue
                        // leaves the try block, the finally block still runs for it.
                        continue;
                    }

                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(
                        string.Format("I found folder {0}", oFolder.Name));

                    Zaltavex.OutlookConnectorObjects.Objects.Folder iwFolder = new Zaltavex.OutlookConnectorObjects.Objects.Folder();

                    iwFolder.OutlookId = oFolder.EntryID;

                    if (GetInboxEntryId() == oFolder.EntryID)
                    {
                        iwFolder.DisplayPath = "INBOX";
                        iwFolder.DisplayName = "INBOX";
                    }
                    else
                    {
                        string name = oFolder.Name.Trim();

                        name = name.Replace('/', '_');
                        name = name.Replace('\\', '_');

                        try
                        {
                            oFolder.Name = name;
                        }
                        catch
                        {
                            hideFolder = true;
                        }

                        // a folder cannot be set with the intended name because a folder with same name exists.
                        // we have to find a free name to make the folder visible to Outlook
                        if (oFolder.Name != name && !hideFolder)
                        {
                            // cut sequence number
                            if (Regex.IsMatch(name, @"^.* \([1-9][0-9]*\)$"))
                            {
                                // Strips an existing sequence suffix before numbering again. For
                                // example, in Reports (2) the last open parenthesis is at index 8,
                                // so Substring(0, 7) gives Reports.
                                name = name.Substring(0, name.LastIndexOf('(') - 1);
                            }

                            // Tries Reports (1), Reports (2) and so on until Outlook keeps the
                            // assigned name when it is read back. For example, if Reports and
                            // Reports (1) are already taken by siblings, the folder ends up as
                            // Reports (2).
                            int i = 1;
                            string nameWithSeq;
                            do
                            {
                                nameWithSeq = name + " (" + i.ToString() + ")";

                                oFolder.Name = nameWithSeq;

                                i++;
                            }
                            while (oFolder.Name != nameWithSeq);

                            name = nameWithSeq;
                        }

                        iwFolder.DisplayName = name.Normalize();

                        // An empty parent path means the parent is the synthetic root built by
                        // GetFolders, so this child is a top-level folder. Only top-level folders
                        // are checked for the hidden flag, and they get no Parent reference.
                        if (String.IsNullOrEmpty(folder.DisplayPath))
                        {
                            iwFolder.DisplayPath = iwFolder.DisplayName;

                            bool hideSpecialFolder = false;

                            try
                            {
                                // A folder without this property throws on read, and the empty
                                // catch leaves it treated as not hidden.
                                hideSpecialFolder = (bool)oFolder.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10F4000B");
                            }
                            catch
                            {
                            }

                            if (hideSpecialFolder)
                            {
                                // Folders carrying either user-defined property stay visible even
                                // when the tag is true. DisplayFolder adds ArchiveFolderType for
                                // exactly this reason.
                                if (null != oFolder.UserDefinedProperties.Find("ArchiveFolderType") ||
                                    null != oFolder.UserDefinedProperties.Find("DocumentFolderType"))
                                {
                                    hideSpecialFolder = false;
                                }
                            }

                            if (hideSpecialFolder)
                            {
                                // Keys are lowercase, so paths that differ only in case share one
                                // entry, and the first folder seen keeps it. The hidden folder is
                                // neither added to the tree nor descended into.
                                if (!hiddenFoldersPathHash.ContainsKey(iwFolder.DisplayPath.ToLower()))
                                {
                                    hiddenFoldersPathHash.Add(iwFolder.DisplayPath.ToLower(), iwFolder);
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.ExtendPriority,
                                    string.Format("Skipping hidden folder {0}", oFolder.Name));
                                continue;
                            }
                        }
                        else
                        {
                            // Child paths extend the parent's path. For example, under the Inbox's
                            // INBOX path, a folder Clients gets INBOX/Clients.
                            iwFolder.DisplayPath = folder.DisplayPath + "/" + iwFolder.DisplayName;
                            iwFolder.Parent = folder;
                        }
                    }

                    iwFolder.OutlookDisplayPath = iwFolder.DisplayPath;
                    iwFolder.OutlookDisplayName = iwFolder.DisplayName;

                    iwFolder.DefaultFolderType = ConvertFolderType(oFolder.DefaultItemType);

                    // Keys in m_defaultFolders are single segments or INBOX, so only top-level
                    // paths and the Inbox can be marked as default here.
                    if (this.m_defaultFolders.TryGetValue(iwFolder.DisplayPath, out dft))
                    {
                        iwFolder.DefaultFolderType = dft;
                        iwFolder.IsDefault = true;
                    }
                    else
                    {
                        iwFolder.IsDefault = false;
                    }

                    // The child is attached before the recursion, so the tree grows top-down and
                    // the recursive call can read this folder's DisplayPath as its prefix.
                    folder.AddSubfolder(iwFolder);

                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.DebugPriority,
                        string.Format("Jumping to the recurrsion"));

                    GetSubfolders(oFolder, iwFolder, hiddenFoldersPathHash);
                }
                catch (System.Exception ex)
                {
                    string folderName = "";
                    string parentFolderName = "";

                    try
                    {
                        folderName = oFolder.Name;
                        parentFolderName = outlookFolder.Name;
                    }
                    catch (Exception)
                    {
                        // ignore
                    }

                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(
                        GarviTra.Log.LogLevel.Error,
                        string.Format("Exception in getsubfolders of {0} -> {1} {2} {3}", parentFolderName, folderName, ex.Message, ex.StackTrace));

                    // Rethrowing sends the error up through every level of recursion to
                    // GetFolders. Each level's finally block still releases its current child on
                    // the way out.
                    throw;
                }
                finally
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(Zaltavex.GarviTra.Log.LogLevel.ExtendPriority, string.Format("Disposing {0}", oFolder.Name));

                    if (Marshal.IsComObject(oFolder)) Marshal.ReleaseComObject(oFolder);
                }
            }
        }

        /// <summary>
        /// Consumes one path segment per call. An empty remainder returns the folder reached so
        /// far. The index test uses greater than 0, so a leading slash does not split and the whole
        /// string is compared as a single name. Names are compared exactly, case included. The
        /// method returns null when no child matches.
        /// </summary>
        private Folder FindFolder(string folderName, Folder parentFolder)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                return parentFolder;
            }

            string nextFolderName;
            int idx;

            if ((idx = folderName.IndexOf('/')) > 0)
            {
                nextFolderName = folderName.Substring(0, idx);
            }
            else
            {
                nextFolderName = folderName;
            }

            if (parentFolder.EntryID == GetRootEntryId() && nextFolderName == "INBOX")
            {
                // The fixed segment INBOX is honoured only at the root, where it is swapped for
                // the Inbox's actual display name before child names are compared.
                nextFolderName = GetDefaultFolderName(OlDefaultFolders.olFolderInbox);
            }

            foreach (Folder oFolder in parentFolder.Folders)
            {
                if (oFolder.Name == nextFolderName)
                {
                    if (idx > 0)
                    {
                        return FindFolder(folderName.Substring(idx + 1), oFolder);
                    }
                    else
                    {
                        return oFolder;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the entry ID and, when releaseFolder is set, releases the folder, so the getters
        /// above can pass a freshly resolved folder straight in. Every caller in this class passes
        /// true. A null folder or a failed read yields null.
        /// </summary>
        private static string GetFolderEntryId(Folder folder, bool releaseFolder)
        {
            string strId = null;

            try
            {
                if (null != folder)
                {
                    strId = folder.EntryID;
                }
            }
            catch (Exception ex)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.Error, string.Format("GetFolderEntryId failed: {0}; {1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                if (releaseFolder && null != folder && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                }
            }

            return strId;
        }

        /// <summary>
        /// Checks a folder's item type against the connector kind. Kinds without a rule, such as
        /// Mail, Inbox, Files, Rss, Outbox and Spam, always pass.
        /// </summary>
        private bool CheckFolderType(Folder folder, DefaultFolderType type)
        {
            OlItemType folderType = folder.DefaultItemType;

            switch (type)
            {
                case DefaultFolderType.Contact:
                    return folderType == OlItemType.olContactItem;
                case DefaultFolderType.Event:
                    return folderType == OlItemType.olAppointmentItem;
                case DefaultFolderType.Task:
                    return folderType == OlItemType.olTaskItem;
                case DefaultFolderType.Note:
                    return folderType == OlItemType.olNoteItem;
                case DefaultFolderType.Journal:
                    return folderType == OlItemType.olJournalItem;
                case DefaultFolderType.Drafts:
                case DefaultFolderType.Trash:
                case DefaultFolderType.Sent:
                    return folderType == OlItemType.olMailItem;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Skips logging when the helper is null, so DoLog itself never fails on a missing logger.
        /// </summary>
        private void DoLog(Zaltavex.GarviTra.Log.LogLevel level, string message)
        {
            if (this.m_log != null)
            {
                this.m_log.WriteLog(level, message);
            }
        }
        #endregion

        #region IModule Members

        public string Name
        {
            get
            {
                return "FolderManager";
            }
        }

        /// <summary>
        /// Only Stop sets this, and only to true. The private setter keeps callers outside the
        /// class from clearing it.
        /// </summary>
        public bool IsAborting
        {
            get;
            private set;
        }

        public void Stop()
        {
            this.IsAborting = true;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets m_isDisposed. Nothing is released here, and the static application reference
        /// stays in place for other instances.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_isDisposed)
            {
                this.m_isDisposed = true;
            }
        }
        #endregion
    }
}
