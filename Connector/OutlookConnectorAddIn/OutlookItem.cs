/*
 * Wraps one Outlook object model item (post, mail, meeting, appointment, contact, distribution
 * list, note, task, journal, document or report) and keeps a snapshot of its common fields in
 * public properties. The snapshot is filled by SetItemProperties from the item's runtime type. The
 * constructors call it first, and Save, Move, CopyTo and the class-switching branches of SetHTML
 * call it again after they write to or replace OOMItem. Callers edit the snapshot properties, and
 * Save copies Body, HTMLBody, UnRead, Categories and Subject back to the live item. HTML and RTF
 * are converted through a shared temporary post item. Some item types are briefly re-saved with
 * message class "IPM.Post" and reopened by EntryID so they can be handled as post items. Dispose
 * releases the held COM references under a lock and then clears every public property by
 * reflection.
 */
using System;
using System.Reflection;
using Outlook = Microsoft.Office.Interop.Outlook;
using Logger = Zaltavex.GarviTra.Log.Logger;
using LogLevel = Zaltavex.GarviTra.Log.LogLevel;
using PropTags = Zaltavex.OutlookConnectorAddIn.Tools.PropTags;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// Holds two views of one item: the live COM object in OOMItem and a copied snapshot in the
    /// properties. The two differ from the moment a caller edits a property until Save writes it
    /// back. They also differ when another component changes the item, until the next refresh
    /// through SetItemProperties.
    /// </summary>
    public class OutlookItem : IDisposable
    {
        /// <summary>
        /// The live COM item. Move, CopyTo and the task, journal, document and report branches of
        /// SetHTML replace this reference with a new object. Dispose releases it and sets it to
        /// null, so no member that reads it should run after Dispose.
        /// </summary>
        public object OOMItem;
        /// <summary>
        /// Set once by Dispose(bool). A second Dispose call then skips the release work entirely.
        /// </summary>
        private bool m_isDisposed;
        /// <summary>
        /// Receives the lockTaken result of Monitor.Enter. It is reset to false after the lock is
        /// released, because Monitor.Enter requires that flag to be false when it is passed in.
        /// </summary>
        private bool m_lockWasTaken;
        /// <summary>
        /// Private lock object used only by Dispose.
        /// </summary>
        private readonly object m_locker = new object();
        /// <summary>
        /// Backing field returned by the UserProperty getter and released in Dispose. The
        /// UserProperty setter does not write to it.
        /// </summary>
        private Outlook.UserProperty m_userProperty;

        #region [OOM Item Attributes]

        /// <summary>
        /// Snapshot values copied from the live item by SetItemProperties. Each type branch sets
        /// its own subset. A property that a branch does not touch keeps whatever value it held
        /// before, which is the default on a freshly built instance.
        /// </summary>
        public Outlook.Attachments Attachments { get; set; }
        /// <summary>
        /// Plain-text body. Save writes it back when it differs from the live item. For journal,
        /// document and report items, Save writes it only when it is non-empty.
        /// </summary>
        public string Body { get; set; }
        public Outlook.OlBodyFormat BodyFormat { get; set; }
        /// <summary>
        /// Post, note and report branches store an empty string when the item has none. All other
        /// branches store the raw value, which may be null.
        /// </summary>
        public string Categories { get; set; }
        public System.DateTime CreationTime { get; set; }
        public string EntryID { get; set; }
        /// <summary>
        /// Read from the item only for post and mail items. GetHTMLBody overwrites it with a
        /// converted value for every type.
        /// </summary>
        public string HTMLBody { get; set; }
        public string GlobalAppointmentID { get; set; }
        /// <summary>
        /// The type code is not always the item's real type. Meeting and document items are
        /// recorded as olMailItem, and report items as olPostItem.
        /// </summary>
        public Outlook.OlItemType ItemType { get; set; }
        public Outlook.OlMeetingStatus MeetingStatus { get; set; }
        public Outlook.OlResponseStatus ResponseStatus { get; set; }
        public System.DateTime LastModificationTime { get; set; }
        /// <summary>
        /// The underlying MAPI object of the item. SetField passes it to MAPIAccess. The note
        /// branch never sets it.
        /// </summary>
        public object MAPIOBJECT { get; set; }
        public string MessageClass { get; set; }
        /// <summary>
        /// The folder containing the item, cast to Outlook.Folder. The mail branch compares its
        /// EntryID with the Drafts folder to set FolderType.
        /// </summary>
        public Outlook.Folder Parent { get; set; }
        public Outlook.PropertyAccessor PropertyAccessor { get; set; }
        public Outlook.Recipients Recipients { get; set; }
        public bool ReadReceiptRequested { get; set; }
        public System.DateTime ReceivedTime { get; set; }
        /// <summary>
        /// RTF content as the object returned by Outlook. GetHTMLBody feeds this stored value, not
        /// a fresh read, to the temporary post item for conversion.
        /// </summary>
        public object RTFBody { get; set; }
        public int Size { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Set per branch: None for post, meeting and report items; Event for appointments; Contact
        /// for contacts and distribution lists; Note, Task and Journal for those types; Drafts for
        /// document items. Mail items get Drafts only when their folder is the session's Drafts
        /// folder.
        /// </summary>
        public Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType FolderType { get; set; }
        public bool UnRead { get; set; }
        public Outlook.UserProperties UserProperties { get; set; }
        /// <summary>
        /// When false, SetUserProperty clears a flag bit on each user property it adds, through
        /// DisablePrintUserProperty.
        /// </summary>
        public bool UserPropertyPrintable { get; set; }
        /// <summary>
        /// Read only for appointment items from a named boolean property. It stays at its previous
        /// value when that read throws.
        /// </summary>
        public bool ForceDelete { get; set; }

        /// <summary>
        /// Setting this property adds a new user property to the live item and saves the item.
        /// Reading it returns the backing field.
        /// </summary>
        public Outlook.UserProperty UserProperty
        {
            get
            {
                return this.m_userProperty;
            }
            set
            {
                // The assigned value only serves as a template: its Name, Type and Value are
                // copied into a new user property on the live item.
                SetUserProperty(value);
            }
        }

        #endregion [OOM Item Attributes]

        #region [Constructor]

        /// <summary>
        /// Opens the item by EntryID through the shared session and fills the snapshot. Any
        /// exception is logged at Error level and swallowed. If the lookup failed, OOMItem stays
        /// null and the properties keep their defaults. If the failure came partway through
        /// SetItemProperties, only the fields set before it are filled.
        /// </summary>
        public OutlookItem(string entryId)
        {
            try
            {
                // The store ID argument is passed as Type.Missing, so only the EntryID identifies
                // the item.
                this.OOMItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(entryId, System.Type.Missing);
                SetItemProperties();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.WriteLog(LogLevel.Error, "OutlookItem -> " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps an item the caller already holds. Any exception while reading it is swallowed
        /// without logging, which can leave the snapshot only partly filled.
        /// </summary>
        public OutlookItem(object item)
        {
            try
            {
                this.OOMItem = item;
                SetItemProperties();
            }
            catch
            {
            }
        }

        #endregion [Constructor]

        /// <summary>
        /// Tests the runtime type of OOMItem against each interop interface in turn, and only the
        /// first matching branch runs. An object matching none leaves every property unchanged.
        /// Casting Parent to Outlook.Folder throws when the parent is not a Folder. Only the
        /// appointment branch guards that cast, so in other branches the exception leaves this
        /// method with later fields unset.
        /// </summary>
        private void SetItemProperties()
        {
            if (OOMItem is Outlook.PostItem)
            {
                // Post Item
                var pItem = (Outlook.PostItem)OOMItem;
                this.ItemType = Outlook.OlItemType.olPostItem;
                this.Attachments = pItem.Attachments;
                // Null becomes "" here. Save then compares "" with the item's null value, sees a
                // difference, and writes "" back.
                this.Categories = pItem.Categories ?? "";
                this.Body = pItem.Body;
                this.HTMLBody = pItem.HTMLBody;
                this.CreationTime = pItem.CreationTime;
                this.EntryID = pItem.EntryID;
                this.LastModificationTime = pItem.LastModificationTime;
                this.MessageClass = pItem.MessageClass;
                this.PropertyAccessor = pItem.PropertyAccessor;
                this.ReceivedTime = pItem.ReceivedTime;
                this.Size = pItem.Size;
                this.Subject = pItem.Subject;
                this.UserProperties = pItem.UserProperties;
                this.UnRead = pItem.UnRead;
                // Throws InvalidCastException if the parent cannot be cast to Folder. Everything
                // after this line in the branch, including RTFBody and MAPIOBJECT, then stays
                // unset.
                this.Parent = (Outlook.Folder)pItem.Parent;
                // Reading RTFBody can throw. The failure is logged only when EntryID, assigned
                // earlier in this branch, is non-null, so items without an EntryID fail silently.
                try
                {
                    // Stored as the object Outlook returns, so the snapshot field stays untyped.
                    this.RTFBody = pItem.RTFBody;
                }
                catch (System.Exception ex)
                {
                    if ((EntryID != null))
                    {
                        Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Cannot set RTFBody: {0} (PostItem - {1})", ex.Message, EntryID));
                    }
                }

                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.None;
                this.MAPIOBJECT = pItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.MailItem)
            {
                // Mail Item
                var mailItem = (Outlook.MailItem)OOMItem;
                // Mail items are the only type that also read HTMLBody and ReadReceiptRequested,
                // and the only one whose FolderType is worked out from the actual folder.
                this.ItemType = Outlook.OlItemType.olMailItem;
                this.Attachments = mailItem.Attachments;
                this.Categories = mailItem.Categories;
                this.HTMLBody = mailItem.HTMLBody;
                this.Body = mailItem.Body;
                this.CreationTime = mailItem.CreationTime;
                this.EntryID = mailItem.EntryID;
                this.LastModificationTime = mailItem.LastModificationTime;
                this.MessageClass = mailItem.MessageClass;
                this.PropertyAccessor = mailItem.PropertyAccessor;
                this.ReceivedTime = mailItem.ReceivedTime;
                this.Size = mailItem.Size;
                this.Subject = mailItem.Subject;
                this.UserProperties = mailItem.UserProperties;
                this.UnRead = mailItem.UnRead;
                this.Parent = (Outlook.Folder)mailItem.Parent;
                try
                {
                    // Same guarded RTF read as the post branch. A failure leaves RTFBody at its
                    // previous value.
                    this.RTFBody = mailItem.RTFBody;
                }
                catch (Exception ex)
                {
                    if ((EntryID != null))
                    {
                        Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Cannot set RTFBody: {0} (MailItem - {1})", ex.Message, EntryID));
                    }
                }

                // Not written back by Save. Save ends with a refresh, so any change to this
                // snapshot value is replaced by the item's own value.
                this.ReadReceiptRequested = mailItem.ReadReceiptRequested;
                // Compares the parent folder's EntryID with the session's default drafts folder.
                // An empty parent EntryID always gives None.
                this.FolderType = !string.IsNullOrEmpty(((Outlook.MAPIFolder)this.Parent).EntryID) && ((Outlook.MAPIFolder)Sessions.RootObjectsManagerOOM.Instance.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDrafts)).EntryID == ((Outlook.MAPIFolder)this.Parent).EntryID ? Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Drafts : Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.None;

                // Recipients is a COM collection held until Dispose releases it.
                this.Recipients = mailItem.Recipients;
                this.MAPIOBJECT = mailItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                // Meeting Item
                var mItem = (Outlook.MeetingItem)OOMItem;
                // Meeting items are tagged olMailItem, not a meeting type. HTMLBody is not read
                // here, so it keeps its previous value.
                this.ItemType = Outlook.OlItemType.olMailItem;
                this.Attachments = mItem.Attachments;
                this.Categories = mItem.Categories;
                this.CreationTime = mItem.CreationTime;
                this.Body = mItem.Body;
                this.EntryID = mItem.EntryID;
                this.LastModificationTime = mItem.LastModificationTime;
                this.MessageClass = mItem.MessageClass;
                this.PropertyAccessor = mItem.PropertyAccessor;
                this.ReceivedTime = mItem.ReceivedTime;
                this.Size = mItem.Size;
                this.Subject = mItem.Subject;
                this.UserProperties = mItem.UserProperties;
                this.UnRead = mItem.UnRead;
                this.Parent = (Outlook.Folder)mItem.Parent;
                try
                {
                    this.RTFBody = mItem.RTFBody;
                }
                catch (Exception ex)
                {
                    if ((EntryID != null))
                    {
                        Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Cannot set RTFBody: {0} (MeetingItem - {1})", ex.Message, EntryID));
                    }
                }

                // Meeting items never get a folder-based type, whatever folder holds them.
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.None;
                this.Recipients = mItem.Recipients;
                this.MAPIOBJECT = mItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                // Appointment Item
                var apptItem = (Outlook.AppointmentItem)OOMItem;
                // Appointments additionally capture MeetingStatus, ResponseStatus,
                // GlobalAppointmentID and ForceDelete.
                this.ItemType = Outlook.OlItemType.olAppointmentItem;
                this.Attachments = apptItem?.Attachments;
                this.Categories = apptItem.Categories;
                this.Body = apptItem.Body;
                this.CreationTime = apptItem.CreationTime;
                this.EntryID = apptItem.EntryID;
                this.LastModificationTime = apptItem.LastModificationTime;
                this.MessageClass = apptItem.MessageClass;
                this.PropertyAccessor = apptItem.PropertyAccessor;
                this.Size = apptItem.Size;
                this.Subject = apptItem.Subject;
                this.UserProperties = apptItem.UserProperties;
                this.UnRead = apptItem.UnRead;
                this.MeetingStatus = apptItem.MeetingStatus;
                this.ResponseStatus = apptItem.ResponseStatus;
                // Parent is the only cast guarded here. If it fails, Parent keeps its earlier
                // value (null on first fill) and the remaining fields are still read.
                try
                {
                    this.Parent = (Outlook.Folder)apptItem.Parent;
                }
                catch
                {
                }

                // Unlike the post, mail and meeting branches, this RTFBody read is not wrapped. An
                // exception here leaves the method and skips FolderType, GlobalAppointmentID,
                // Recipients, MAPIOBJECT and ForceDelete.
                this.RTFBody = apptItem.RTFBody;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Event;
                this.GlobalAppointmentID = apptItem.GlobalAppointmentID;
                this.Recipients = apptItem.Recipients;
                this.MAPIOBJECT = apptItem.MAPIOBJECT;
                // The named property may be missing from the item, and the cast to bool throws if
                // the value is not boolean. Either exception is swallowed.
                try
                {
                    // The string passed to GetProperty is a MAPI named-property path for the
                    // boolean ForceDelete value. Its result is unboxed directly to bool.
                    this.ForceDelete = (bool)((Outlook.PropertyAccessor)apptItem.PropertyAccessor).GetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/ForceDelete/0x0000000B");
                }
                catch
                {
                }
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                //Contact Item
                var contactItem = (Outlook.ContactItem)OOMItem;
                // Contacts read RTFBody unguarded, so a failure there skips FolderType and
                // MAPIOBJECT.
                this.ItemType = Outlook.OlItemType.olContactItem;
                this.Attachments = contactItem.Attachments;
                this.Categories = contactItem.Categories;
                this.Body = contactItem.Body;
                this.CreationTime = contactItem.CreationTime;
                this.EntryID = contactItem.EntryID;
                this.LastModificationTime = contactItem.LastModificationTime;
                this.MessageClass = contactItem.MessageClass;
                this.PropertyAccessor = contactItem.PropertyAccessor;
                this.Size = contactItem.Size;
                this.Subject = contactItem.Subject;
                this.UserProperties = contactItem.UserProperties;
                this.UnRead = contactItem.UnRead;
                this.Parent = (Outlook.Folder)contactItem.Parent;
                this.RTFBody = contactItem.RTFBody;
                // Contacts and distribution lists share the Contact folder type.
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Contact;
                this.MAPIOBJECT = contactItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                //Group Item
                var distListItem = (Outlook.DistListItem)OOMItem;
                // Distribution lists are handled like contacts, including the unguarded RTFBody
                // read.
                this.ItemType = Outlook.OlItemType.olDistributionListItem;
                this.Attachments = distListItem.Attachments;
                this.Categories = distListItem.Categories;
                this.Body = distListItem.Body;
                this.CreationTime = distListItem.CreationTime;
                this.EntryID = distListItem.EntryID;
                this.LastModificationTime = distListItem.LastModificationTime;
                this.MessageClass = distListItem.MessageClass;
                this.PropertyAccessor = distListItem.PropertyAccessor;
                this.Size = distListItem.Size;
                this.Subject = distListItem.Subject;
                this.Body = distListItem.Body;
                this.UserProperties = distListItem.UserProperties;
                this.UnRead = distListItem.UnRead;
                this.Parent = (Outlook.Folder)distListItem.Parent;
                this.RTFBody = distListItem.RTFBody;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Contact;
                this.MAPIOBJECT = distListItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                // Note Item
                var noteItem = (Outlook.NoteItem)OOMItem;
                // Notes read a smaller set of fields. Attachments, UserProperties, UnRead,
                // Recipients, RTFBody and MAPIOBJECT keep their previous values, which are null or
                // false on a fresh instance.
                this.ItemType = Outlook.OlItemType.olNoteItem;
                this.Body = noteItem.Body;
                // As with post items, null categories are stored as an empty string.
                this.Categories = noteItem.Categories ?? "";
                this.CreationTime = noteItem.CreationTime;
                this.EntryID = noteItem.EntryID;
                this.Body = noteItem.Body;
                this.LastModificationTime = noteItem.LastModificationTime;
                this.MessageClass = noteItem.MessageClass;
                this.PropertyAccessor = noteItem.PropertyAccessor;
                this.Size = noteItem.Size;
                this.Subject = noteItem.Subject;
                this.Parent = (Outlook.Folder)noteItem.Parent;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Note;
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                // Task Item
                var taskItem = (Outlook.TaskItem)OOMItem;
                // Tasks read RTFBody unguarded. An exception there skips FolderType, Recipients
                // and MAPIOBJECT.
                this.ItemType = Outlook.OlItemType.olTaskItem;
                this.Attachments = taskItem.Attachments;
                this.Categories = taskItem.Categories;
                this.CreationTime = taskItem.CreationTime;
                this.EntryID = taskItem.EntryID;
                this.LastModificationTime = taskItem.LastModificationTime;
                this.MessageClass = taskItem.MessageClass;
                this.PropertyAccessor = taskItem.PropertyAccessor;
                this.Size = taskItem.Size;
                this.Body = taskItem.Body;
                this.Subject = taskItem.Subject;
                this.UserProperties = taskItem.UserProperties;
                this.UnRead = taskItem.UnRead;
                this.Parent = (Outlook.Folder)taskItem.Parent;
                this.RTFBody = taskItem.RTFBody;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Task;
                this.Recipients = taskItem.Recipients;
                this.MAPIOBJECT = taskItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                // Journal Item
                var journalItem = (Outlook.JournalItem)OOMItem;
                // Journal items read no RTFBody and no HTMLBody. GetHTMLBody reaches their HTML by
                // reopening them as post items.
                this.ItemType = Outlook.OlItemType.olJournalItem;
                this.Attachments = journalItem.Attachments;
                this.Categories = journalItem.Categories;
                this.CreationTime = journalItem.CreationTime;
                this.EntryID = journalItem.EntryID;
                this.Body = journalItem.Body;
                this.LastModificationTime = journalItem.LastModificationTime;
                this.MessageClass = journalItem.MessageClass;
                this.PropertyAccessor = journalItem.PropertyAccessor;
                this.Size = journalItem.Size;
                this.Subject = journalItem.Subject;
                this.UserProperties = journalItem.UserProperties;
                this.UnRead = journalItem.UnRead;
                this.Parent = (Outlook.Folder)journalItem.Parent;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Journal;
                this.Recipients = journalItem.Recipients;
                this.MAPIOBJECT = journalItem.MAPIOBJECT;

            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                // Document Item
                var documentItem = (Outlook.DocumentItem)OOMItem;
                // Document items are tagged olMailItem, and their FolderType is always Drafts
                // regardless of their actual folder.
                this.ItemType = Outlook.OlItemType.olMailItem;
                this.Attachments = documentItem.Attachments;
                this.Categories = documentItem.Categories;
                this.CreationTime = documentItem.CreationTime;
                this.EntryID = documentItem.EntryID;
                this.Body = documentItem.Body;
                this.LastModificationTime = documentItem.LastModificationTime;
                this.MessageClass = documentItem.MessageClass;
                this.PropertyAccessor = documentItem.PropertyAccessor;
                this.Size = documentItem.Size;
                this.Subject = documentItem.Subject;
                this.UserProperties = documentItem.UserProperties;
                this.UnRead = documentItem.UnRead;
                this.Parent = (Outlook.Folder)documentItem.Parent;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.Drafts;
                this.MAPIOBJECT = documentItem.MAPIOBJECT;
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                // Report Item
                var reporItem = (Outlook.ReportItem)OOMItem;
                // Report items are tagged olPostItem. Like journal and document items, they read
                // no RTF or HTML body here.
                this.ItemType = Outlook.OlItemType.olPostItem;
                this.Attachments = reporItem.Attachments;
                this.Categories = reporItem.Categories ?? "";
                this.Body = reporItem.Body;
                this.CreationTime = reporItem.CreationTime;
                this.EntryID = reporItem.EntryID;
                this.LastModificationTime = reporItem.LastModificationTime;
                this.MessageClass = reporItem.MessageClass;
                this.PropertyAccessor = reporItem.PropertyAccessor;
                this.Size = reporItem.Size;
                this.Subject = reporItem.Subject;
                this.UserProperties = reporItem.UserProperties;
                this.UnRead = reporItem.UnRead;
                this.Parent = (Outlook.Folder)reporItem.Parent;
                this.FolderType = Zaltavex.OutlookConnectorDefs.Enums.DefaultFolderType.None;
                this.MAPIOBJECT = reporItem.MAPIOBJECT;
            }
        }

        #region Item functions

        /// <summary>
        /// Rebuilds HTMLBody and returns it. Journal, document and report items are re-saved with
        /// message class "IPM.Post", reopened as post items by EntryID, read, and switched back by
        /// GetHTMLFromPostObject. All other types convert the snapshot's RTFBody through the shared
        /// temporary post item. If an exception occurs partway, HTMLBody stays empty and the stored
        /// item may be left with the post class.
        /// </summary>
        public string GetHTMLBody()
        {
            // Cleared first, so a failure in any branch leaves an empty string rather than the
            // older HTML.
            this.HTMLBody = string.Empty;
            if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                // The class change is persisted by Save so that the reopen on the next line
                // returns a PostItem. The cast there throws if it does not.
                journalItem.MessageClass = "IPM.Post";
                journalItem.Save();
                // Relies on the snapshot EntryID. OOMItem itself still refers to the journal
                // object obtained before the class change.
                var pItem = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);

                // GetHTMLFromPostObject restores the original message class and updates
                // LastModificationTime from the post item.
                this.HTMLBody = GetHTMLFromPostObject(pItem);
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                // Same class-switch round trip as the journal branch, applied to a document item.
                var documentItem = (Outlook.DocumentItem)OOMItem;
                documentItem.MessageClass = "IPM.Post";
                documentItem.Save();
                var pItem = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);

                this.HTMLBody = GetHTMLFromPostObject(pItem);
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                // Same class-switch round trip, applied to a report item.
                var reportItem = (Outlook.ReportItem)OOMItem;
                reportItem.MessageClass = "IPM.Post";
                reportItem.Save();
                var pItem = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);

                this.HTMLBody = GetHTMLFromPostObject(pItem);
            }
            else
            {
                // Shared temporary post item, also written by SetHTML, so its body is overwritten
                // on each call. The RTF comes from the snapshot, which reflects the item as of the
                // last SetItemProperties. For a note built fresh, that RTF is null.
                var pItem = Sessions.TempPostItem.Instance.PostItem;
                pItem.RTFBody = this.RTFBody;

                // Outlook produces the HTML from the RTF just assigned, so the result depends only
                // on the temporary item's conversion.
                this.HTMLBody = pItem.HTMLBody;
            }

            return this.HTMLBody;
        }

        /// <summary>
        /// Converts html to RTF by writing it to the shared temporary post item and reading back
        /// its RTFBody. It then applies the RTF to the live item according to its type. Mail,
        /// meeting, post and note items match no branch, so nothing is written to them.
        /// </summary>
        public void SetHTML(string html)
        {
            var pItem = Sessions.TempPostItem.Instance.PostItem;
            pItem.HTMLBody = html;
            // Read after HTMLBody is set, so this RTF is Outlook's conversion of the given html.
            object rtfBody = pItem.RTFBody;

            if (OOMItem is Outlook.AppointmentItem)
            {
                var appointmentItem = (Outlook.AppointmentItem)OOMItem;
                // Appointment, contact and distribution-list items get the RTF assigned on the
                // live object without a save. The caller must call Save to persist it. That Save
                // also refreshes the snapshot from the item.
                appointmentItem.RTFBody = rtfBody;
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                contactItem.RTFBody = rtfBody;
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                listItem.RTFBody = rtfBody;
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                // Tasks take the class-switch route: save as "IPM.Post", reopen as a post item,
                // set the RTF there, restore the class, save, then reopen as a task.
                var originalClass = this.MessageClass;
                var taskItem = (Outlook.TaskItem)OOMItem;
                taskItem.MessageClass = "IPM.Post";
                taskItem.Save();
                var item = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                item.RTFBody = rtfBody;
                // this.MessageClass still holds the original class. The snapshot is not refreshed
                // between the switch to "IPM.Post" and this line.
                item.MessageClass = this.MessageClass;
                item.Save();
                // The cast succeeds only if restoring the message class made the stored item a
                // task again. OOMItem now refers to this newly opened object.
                OOMItem = (Outlook.TaskItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                // Refreshes the snapshot from the reopened task, so EntryID, RTFBody and the other
                // fields match the saved state.
                SetItemProperties();
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                // Journal items follow the same save-reopen-restore route as tasks.
                var originalClass = this.MessageClass;
                var journalItem = (Outlook.JournalItem)OOMItem;
                journalItem.MessageClass = "IPM.Post";
                journalItem.Save();
                var item = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                item.RTFBody = rtfBody;
                item.MessageClass = this.MessageClass;
                item.Save();
                // Reopened and cast back to JournalItem after the original class was restored on
                // the post item.
                OOMItem = (Outlook.JournalItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                SetItemProperties();
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                // Document items follow the same save-reopen-restore route as tasks.
                var originalClass = this.MessageClass;
                var documentItem = (Outlook.DocumentItem)OOMItem;
                documentItem.MessageClass = "IPM.Post";
                documentItem.Save();
                var item = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                item.RTFBody = rtfBody;
                item.MessageClass = this.MessageClass;
                item.Save();
                OOMItem = (Outlook.DocumentItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                SetItemProperties();
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                // Report items follow the same save-reopen-restore route as tasks.
                var originalClass = this.MessageClass;
                var reportItem = (Outlook.ReportItem)OOMItem;
                reportItem.MessageClass = "IPM.Post";
                reportItem.Save();
                var item = (Outlook.PostItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                item.RTFBody = rtfBody;
                item.MessageClass = this.MessageClass;
                item.Save();
                // Reopened and cast back to ReportItem. The snapshot is then refreshed from this
                // new object.
                OOMItem = (Outlook.ReportItem)Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing);
                SetItemProperties();
            }
        }

        /// <summary>
        /// Returns the object produced by the item's own Copy method. OOMItem and the snapshot are
        /// left unchanged. Types with no branch here, PostItem among them, log an error and yield
        /// null.
        /// </summary>
        public object Copy()
        {
            object item = null;
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                item = mailItem.Copy();
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                item = meetItem.Copy();
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                item = appItem.Copy();
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                item = contactItem.Copy();
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                item = listItem.Copy();
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                var noteItem = (Outlook.NoteItem)OOMItem;
                item = noteItem.Copy();
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                var taskItem = (Outlook.TaskItem)OOMItem;
                item = taskItem.Copy();
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                item = journalItem.Copy();
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                var documentItem = (Outlook.DocumentItem)OOMItem;
                item = documentItem.Copy();
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                var reportItem = (Outlook.ReportItem)OOMItem;
                item = reportItem.Copy();
            }
            else
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unsupported item type"));
            }

            return item;
        }

        /// <summary>
        /// Copies the item, moves the copy into DistFld, and then makes the moved copy the wrapped
        /// item. The original item stays where it was but is no longer referenced by this wrapper.
        /// Afterwards the snapshot, including EntryID, describes the copy.
        /// </summary>
        public object CopyTo(Outlook.Folder DistFld)
        {
            if (OOMItem is Outlook.PostItem)
            {
                var pItem = (Outlook.PostItem)OOMItem;
                // The result of Move is kept, not the pre-move copy, so OOMItem refers to the item
                // as it exists in the destination folder.
                OOMItem = ((Outlook.PostItem)pItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                OOMItem = ((Outlook.MailItem)mailItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                OOMItem = ((Outlook.MeetingItem)meetItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                OOMItem = ((Outlook.AppointmentItem)appItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                OOMItem = ((Outlook.ContactItem)contactItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                OOMItem = ((Outlook.DistListItem)listItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                var noteItem = (Outlook.NoteItem)OOMItem;
                OOMItem = ((Outlook.NoteItem)noteItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                var taskItem = (Outlook.TaskItem)OOMItem;
                OOMItem = ((Outlook.TaskItem)taskItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                OOMItem = ((Outlook.JournalItem)journalItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                var documentItem = (Outlook.DocumentItem)OOMItem;
                OOMItem = ((Outlook.DocumentItem)documentItem.Copy()).Move(DistFld);
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                var reportItem = (Outlook.ReportItem)OOMItem;
                OOMItem = ((Outlook.ReportItem)reportItem.Copy()).Move(DistFld);
            }
            else
            {
                // For an unsupported type OOMItem is left as it was, but the snapshot is still
                // refreshed below.
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unsupported item type"));
            }
            // Refreshes every snapshot field from the new OOMItem. Any unsaved edits to the
            // properties are lost at this point.
            SetItemProperties();
            return OOMItem;
        }

        /// <summary>
        /// Closes the item with the given inspector close mode. Unlisted types, PostItem among
        /// them, are only logged.
        /// </summary>
        public void Close(Outlook.OlInspectorClose inspectorClose)
        {
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                mailItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                meetItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                appItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                contactItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                listItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                var noteItem = (Outlook.NoteItem)OOMItem;
                noteItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                var taskItem = (Outlook.TaskItem)OOMItem;
                taskItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                journalItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                var documentItem = (Outlook.DocumentItem)OOMItem;
                documentItem.Close(inspectorClose);
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                var reportItem = (Outlook.ReportItem)OOMItem;
                reportItem.Close(inspectorClose);
            }
            else
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unsupported item type"));
            }
        }

        /// <summary>
        /// For each type, deletes the wrapped item, reopens an item by the snapshot EntryID, and
        /// deletes the result too. If the reopen throws, or returns another type so that `as`
        /// yields null, the second Delete throws. Every exception is logged, and the caller gets no
        /// result or rethrow.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (OOMItem is Outlook.MailItem)
                {
                    var mailItem = (Outlook.MailItem)OOMItem;
                    mailItem.Delete();
                    // The lookup uses the EntryID captured before the first delete. `as` returns
                    // null when the found item is not a MailItem, and the next call then throws
                    // into the catch below.
                    mailItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.MailItem;
                    mailItem.Delete();
                }
                else if (OOMItem is Outlook.MeetingItem)
                {
                    var meetItem = (Outlook.MeetingItem)OOMItem;
                    meetItem.Delete();
                    meetItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.MeetingItem;
                    meetItem.Delete();
                }
                else if (OOMItem is Outlook.AppointmentItem)
                {
                    var appItem = (Outlook.AppointmentItem)OOMItem;
                    appItem.Delete();
                    appItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.AppointmentItem;
                    appItem.Delete();
                }
                else if (OOMItem is Outlook.ContactItem)
                {
                    var contactItem = (Outlook.ContactItem)OOMItem;
                    contactItem.Delete();
                    contactItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.ContactItem;
                    contactItem.Delete();
                }
                else if (OOMItem is Outlook.DistListItem)
                {
                    var listItem = (Outlook.DistListItem)OOMItem;
                    listItem.Delete();
                    listItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.DistListItem;
                    listItem.Delete();
                }
                else if (OOMItem is Outlook.NoteItem)
                {
                    var noteItem = (Outlook.NoteItem)OOMItem;
                    noteItem.Delete();
                    noteItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.NoteItem;
                    noteItem.Delete();
                }
                else if (OOMItem is Outlook.TaskItem)
                {
                    var taskItem = (Outlook.TaskItem)OOMItem;
                    taskItem.Delete();
                    taskItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.TaskItem;
                    taskItem.Delete();
                }
                else if (OOMItem is Outlook.JournalItem)
                {
                    var journalItem = (Outlook.JournalItem)OOMItem;
                    journalItem.Delete();
                    journalItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.JournalItem;
                    journalItem.Delete();
                }
                else if (OOMItem is Outlook.DocumentItem)
                {
                    var documentItem = (Outlook.DocumentItem)OOMItem;
                    documentItem.Delete();
                    documentItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.DocumentItem;
                    documentItem.Delete();
                }
                else if (OOMItem is Outlook.PostItem)
                {
                    var pItem = (Outlook.PostItem)OOMItem;
                    pItem.Delete();
                    pItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.PostItem;
                    pItem.Delete();
                }
                else if (OOMItem is Outlook.ReportItem)
                {
                    var reportItem = (Outlook.ReportItem)OOMItem;
                    reportItem.Delete();
                    reportItem = Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(this.EntryID, System.Type.Missing) as Outlook.ReportItem;
                    reportItem.Delete();
                }
            }
            catch (Exception ex)
            {
                // Every failure in any branch ends here with the snapshot EntryID and message. The
                // method returns normally either way.
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Cannot delete Item {0} : {1}", EntryID, ex.Message));
            }
        }

        /// <summary>
        /// Moves the item into DistFld and makes the returned item the wrapped one, so EntryID and
        /// Parent in the refreshed snapshot describe the item in its new folder. There is no else
        /// branch: an unknown type is not moved and is not logged, but the snapshot is still
        /// refreshed.
        /// </summary>
        public object Move(Outlook.Folder DistFld)
        {
            if (OOMItem is Outlook.PostItem)
            {
                var pItem = (Outlook.PostItem)OOMItem;
                // Move returns the item in its new location, and that object replaces the original
                // reference.
                OOMItem = pItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                OOMItem = mailItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                OOMItem = meetItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                OOMItem = appItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                OOMItem = contactItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                OOMItem = listItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                var noteItem = (Outlook.NoteItem)OOMItem;
                OOMItem = noteItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                var taskItem = (Outlook.TaskItem)OOMItem;
                OOMItem = taskItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                OOMItem = journalItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                var documentItem = (Outlook.DocumentItem)OOMItem;
                OOMItem = documentItem.Move(DistFld);
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                var reportItem = (Outlook.ReportItem)OOMItem;
                OOMItem = reportItem.Move(DistFld);
            }
            // Unsaved edits to the snapshot are overwritten here by the item's current values.
            SetItemProperties();
            return OOMItem;
        }

        /// <summary>
        /// Writes the editable snapshot fields back to the live item, mostly only when they differ
        /// so unchanged fields are not reassigned. It then saves and refreshes the snapshot. Fields
        /// not written here, such as ReadReceiptRequested or MeetingStatus, are reset to the item's
        /// values by the final refresh. Unlisted types are only refreshed.
        /// </summary>
        public void Save()
        {
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                // Both are compared before either is written, as writing Body changes HTMLBody.
                // When both differ, HTMLBody is assigned last.
                bool htmlChanged = mailItem.HTMLBody != this.HTMLBody;
                if (mailItem.Body != this.Body)
                {
                    mailItem.Body = this.Body;
                }
                if (htmlChanged)
                {
                    mailItem.HTMLBody = this.HTMLBody;
                }
                if (mailItem.UnRead != this.UnRead)
                {
                    mailItem.UnRead = this.UnRead;
                }
                if (mailItem.Categories != this.Categories)
                {
                    mailItem.Categories = this.Categories;
                }
                // For mail items, Subject is assigned on every save, even when unchanged.
                mailItem.Subject = this.Subject;
                mailItem.Save();
                OOMItem = mailItem;
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                // Meeting, appointment, contact and distribution-list items write only Body,
                // UnRead, Categories and Subject; HTMLBody is never written for them.
                if (meetItem.Body != this.Body)
                {
                    meetItem.Body = this.Body;
                }
                if (meetItem.UnRead != this.UnRead)
                {
                    meetItem.UnRead = this.UnRead;
                }
                if (meetItem.Categories != this.Categories)
                {
                    meetItem.Categories = this.Categories;
                }
                if (meetItem.Subject != this.Subject)
                {
                    meetItem.Subject = this.Subject;
                }
                meetItem.Save();
                OOMItem = meetItem;
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                if (appItem.Body != this.Body)
                {
                    appItem.Body = this.Body;
                }
                if (appItem.UnRead != this.UnRead)
                {
                    appItem.UnRead = this.UnRead;
                }

                if (appItem.Categories != this.Categories)
                {
                    appItem.Categories = this.Categories;
                }

                if (appItem.Subject != this.Subject)
                {
                    appItem.Subject = this.Subject;
                }
                appItem.Save();
                OOMItem = appItem;
            }
            else if (OOMItem is Outlook.PostItem)
            {
                var postItem = (Outlook.PostItem)OOMItem;
                // Post items follow the mail pattern: HTML is compared before Body is written, and
                // HTML is assigned last.
                bool htmlChanged = postItem.HTMLBody != this.HTMLBody;
                if (postItem.Body != this.Body)
                {
                    postItem.Body = this.Body;
                }
                if (htmlChanged)
                {
                    postItem.HTMLBody = this.HTMLBody;
                }
                if (postItem.UnRead != this.UnRead)
                {
                    postItem.UnRead = this.UnRead;
                }
                if (postItem.Categories != this.Categories)
                {
                    postItem.Categories = this.Categories;
                }
                if (postItem.Subject != this.Subject)
                {
                    postItem.Subject = this.Subject;
                }
                postItem.Save();
                OOMItem = postItem;
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                if (contactItem.Body != this.Body)
                {
                    contactItem.Body = this.Body;
                }
                if (contactItem.UnRead != this.UnRead)
                {
                    contactItem.UnRead = this.UnRead;
                }
                if (contactItem.Categories != this.Categories)
                {
                    contactItem.Categories = this.Categories;
                }
                if (contactItem.Subject != this.Subject)
                {
                    contactItem.Subject = this.Subject;
                }
                contactItem.Save();
                OOMItem = contactItem;
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var listItem = (Outlook.DistListItem)OOMItem;
                if (listItem.Body != this.Body)
                {
                    listItem.Body = this.Body;
                }
                if (listItem.UnRead != this.UnRead)
                {
                    listItem.UnRead = this.UnRead;
                }
                if (listItem.Categories != this.Categories)
                {
                    listItem.Categories = this.Categories;
                }
                if (listItem.Subject != this.Subject)
                {
                    listItem.Subject = this.Subject;
                }
                listItem.Save();
                OOMItem = listItem;
            }
            else if (OOMItem is Outlook.NoteItem)
            {
                var noteItem = (Outlook.NoteItem)OOMItem;
                // Notes write back only Body and Categories. UnRead and Subject are not written
                // for them.
                if (noteItem.Body != this.Body)
                {
                    noteItem.Body = this.Body;
                }
                if (noteItem.Categories != this.Categories)
                {
                    noteItem.Categories = this.Categories;
                }
                noteItem.Save();
                OOMItem = noteItem;
            }
            else if (OOMItem is Outlook.TaskItem)
            {
                var taskItem = (Outlook.TaskItem)OOMItem;
                var originalSubject = taskItem.Subject;
                if (taskItem.Body != this.Body)
                {
                    taskItem.Body = this.Body;
                }
                if (taskItem.UnRead != this.UnRead)
                {
                    taskItem.UnRead = this.UnRead;
                }
                if (taskItem.Categories != this.Categories)
                {
                    taskItem.Categories = this.Categories;
                }
                if (taskItem.Subject != this.Subject)
                {
                    taskItem.Subject = this.Subject;
                }
                taskItem.Save();
                OOMItem = taskItem;
            }
            else if (OOMItem is Outlook.JournalItem)
            {
                var journalItem = (Outlook.JournalItem)OOMItem;
                // A null or empty snapshot Body is never written, so Save cannot clear the body of
                // a journal, document or report item.
                if (journalItem.Body != this.Body && !string.IsNullOrEmpty(this.Body))
                {
                    journalItem.Body = this.Body;
                }
                if (journalItem.UnRead != this.UnRead)
                {
                    journalItem.UnRead = this.UnRead;
                }
                if (journalItem.Categories != this.Categories)
                {
                    journalItem.Categories = this.Categories;
                }
                if (journalItem.Subject != this.Subject)
                {
                    journalItem.Subject = this.Subject;
                }
                journalItem.Save();
                OOMItem = journalItem;
            }
            else if (OOMItem is Outlook.DocumentItem)
            {
                var documentItem = (Outlook.DocumentItem)OOMItem;
                // Same non-empty guard on Body as for journal items.
                if (documentItem.Body != this.Body && !string.IsNullOrEmpty(this.Body))
                {
                    documentItem.Body = this.Body;
                }
                if (documentItem.UnRead != this.UnRead)
                {
                    documentItem.UnRead = this.UnRead;
                }
                if (documentItem.Categories != this.Categories)
                {
                    documentItem.Categories = this.Categories;
                }
                if (documentItem.Subject != this.Subject)
                {
                    documentItem.Subject = this.Subject;
                }
                documentItem.Save();
                OOMItem = documentItem;
            }
            else if (OOMItem is Outlook.ReportItem)
            {
                var reportItem = (Outlook.ReportItem)OOMItem;
                // Same non-empty guard on Body as for journal items.
                if (reportItem.Body != this.Body && !string.IsNullOrEmpty(this.Body))
                {
                    reportItem.Body = this.Body;
                }
                if (reportItem.UnRead != this.UnRead)
                {
                    reportItem.UnRead = this.UnRead;
                }
                if (reportItem.Categories != this.Categories)
                {
                    reportItem.Categories = this.Categories;
                }
                if (reportItem.Subject != this.Subject)
                {
                    reportItem.Subject = this.Subject;
                }
                reportItem.Save();
                OOMItem = reportItem;
            }
            // Reloads all snapshot fields from the saved item, so the properties reflect what
            // Outlook actually stored.
            SetItemProperties();
        }

        /// <summary>
        /// Persists pending snapshot edits with Save, then exports the item to path in the given
        /// format. Only mail and meeting items are exported. Other types are saved but nothing is
        /// written to path, and nothing is logged.
        /// </summary>
        public void SaveAs(string path, Outlook.OlSaveAsType type)
        {
            Save();
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                mailItem.SaveAs(path, type);
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                meetItem.SaveAs(path, type);
            }
        }

        /// <summary>
        /// Writes a MAPI property through the helper, using the MAPIOBJECT captured in the
        /// snapshot. It returns whatever the helper reports. Because the object comes from the
        /// snapshot, it refers to the item as of the last refresh.
        /// </summary>
        public bool SetField(PropTags propTag, object prop)
        {
            return Zaltavex.OutlookConnectorAddIn.Tools.MAPIAccess.SetProperty(this.MAPIOBJECT, propTag, prop);
        }

        /// <summary>
        /// Overload taking a numeric property id and a boolean value, passed to the same helper
        /// with the snapshot MAPIOBJECT.
        /// </summary>
        public bool SetField(long propId, bool pValue)
        {
            return Zaltavex.OutlookConnectorAddIn.Tools.MAPIAccess.SetProperty(this.MAPIOBJECT, propId, pValue);
        }

        #endregion Item functions

        #region [IDisposable members]

        /// <summary>
        /// Runs the release work under m_locker, then suppresses finalization. The finally block
        /// exits the monitor only if Enter actually took it, so a failure before acquisition never
        /// calls Exit on an unowned lock.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Thread thread = System.Threading.Thread.CurrentThread;
            try
            {
                // The ref overload sets m_lockWasTaken to true only once the lock is held. The
                // finally block relies on that.
                System.Threading.Monitor.Enter(this.m_locker, ref this.m_lockWasTaken);
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }
            finally
            {
                if (this.m_lockWasTaken)
                {
                    System.Threading.Monitor.Exit(this.m_locker);
                    this.m_lockWasTaken = false;
                }
            }
        }

        /// <summary>
        /// On the first call with disposing true, releases each COM-backed snapshot reference and
        /// then OOMItem, and finally clears every public property. With disposing false, only the
        /// disposed flag is set. Later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_isDisposed)
            {
                if (disposing)
                {
                    // The IsComObject check skips null and non-COM values, because
                    // Marshal.ReleaseComObject throws ArgumentException for an object that is not
                    // a COM object.
                    if ((Attachments != null) && System.Runtime.InteropServices.Marshal.IsComObject(Attachments))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(Attachments);
                        Attachments = null;
                    }
                    if ((PropertyAccessor != null) && System.Runtime.InteropServices.Marshal.IsComObject(PropertyAccessor))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(PropertyAccessor);
                        PropertyAccessor = null;
                    }
                    if ((Recipients != null) && System.Runtime.InteropServices.Marshal.IsComObject(Recipients))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(Recipients);
                        Recipients = null;
                    }
                    if ((UserProperties != null) && System.Runtime.InteropServices.Marshal.IsComObject(UserProperties))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(UserProperties);
                        UserProperties = null;
                    }
                    // Releases the backing field behind UserProperty, which is separate from the
                    // UserProperties collection released above.
                    if ((this.m_userProperty != null) && System.Runtime.InteropServices.Marshal.IsComObject(this.m_userProperty))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_userProperty);
                        this.m_userProperty = null;
                    }
                    if ((Parent != null) && System.Runtime.InteropServices.Marshal.IsComObject(Parent))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(Parent);
                        Parent = null;
                    }
                    // OOMItem is released through the shared interop helper and set to null before
                    // the reset below. The reset assigns null to UserProperty, whose setter checks
                    // OOMItem's type. With OOMItem null, no branch runs, so nothing is added to an
                    // item.
                    if (OOMItem != null)
                    {
                        Zaltavex.GarviTra.Interop.InteropOps.ComRelease(ref OOMItem);
                        OOMItem = null;
                    }
                    // Clears the remaining snapshot properties, including value-type ones, by
                    // reflection.
                    ResetItemProprties();
                }
                this.m_isDisposed = true;
            }
        }

        #endregion [IDisposable members]

        /// <summary>
        /// Adds a new attachment to the live item, passing the given attachment's PathName, Type,
        /// Position and FileName to Attachments.Add. Only mail, meeting, appointment, contact and
        /// distribution-list items are handled; other types are ignored silently. The item is not
        /// saved here.
        /// </summary>
        public void SetAttachment(Outlook.Attachment attachment)
        {
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                mailItem.Attachments.Add(attachment.PathName, attachment.Type, attachment.Position, attachment.FileName);
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var meetItem = (Outlook.MeetingItem)OOMItem;
                meetItem.Attachments.Add(attachment.PathName, attachment.Type, attachment.Position, attachment.FileName);
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                appItem.Attachments.Add(attachment.PathName, attachment.Type, attachment.Position, attachment.FileName);
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                contactItem.Attachments.Add(attachment.PathName, attachment.Type, attachment.Position, attachment.FileName);
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var distListItem = (Outlook.DistListItem)OOMItem;
                distListItem.Attachments.Add(attachment.PathName, attachment.Type, attachment.Position, attachment.FileName);
            }
        }

        #region [Private methods]

        /// <summary>
        /// Saves the reopened post item and reads its HTMLBody while it still has the post class.
        /// It then restores this.MessageClass, which still holds the original class, and saves
        /// again. LastModificationTime is taken after the restoring save, so the snapshot matches
        /// the stored item. The local variable shadows the HTMLBody property; only the returned
        /// value reaches the caller.
        /// </summary>
        private string GetHTMLFromPostObject(Outlook.PostItem pItem)
        {
            var HTMLBody = string.Empty;
            pItem.Save();
            HTMLBody = pItem.HTMLBody;
            // Undoes the "IPM.Post" switch made by GetHTMLBody, using the class captured before
            // the switch.
            pItem.MessageClass = this.MessageClass;
            pItem.Save();
            this.LastModificationTime = pItem.LastModificationTime;

            return HTMLBody;
        }

        /// <summary>
        /// For mail, meeting, appointment, contact, distribution-list and post items, adds a user
        /// property named and typed like prop, copies its value, and saves the item. If
        /// UserPropertyPrintable is false, the flag bit is cleared before saving. Other types are
        /// ignored. Called with null while OOMItem is one of these types, it throws when reading
        /// prop.Name.
        /// </summary>
        private void SetUserProperty(Outlook.UserProperty prop)
        {
            if (OOMItem is Outlook.MailItem)
            {
                var mailItem = (Outlook.MailItem)OOMItem;
                // The last two Add arguments are passed as Missing, so Outlook uses its defaults
                // for them.
                var userProp = mailItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                // Saving right away persists the new property. An exception from
                // DisablePrintUserProperty skips this save.
                mailItem.Save();
            }
            else if (OOMItem is Outlook.MeetingItem)
            {
                var mItem = (Outlook.MeetingItem)OOMItem;
                var userProp = mItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                mItem.Save();
            }
            else if (OOMItem is Outlook.AppointmentItem)
            {
                var appItem = (Outlook.AppointmentItem)OOMItem;
                var userProp = appItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                appItem.Save();
            }
            else if (OOMItem is Outlook.ContactItem)
            {
                var contactItem = (Outlook.ContactItem)OOMItem;
                var userProp = contactItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                contactItem.Save();
            }
            else if (OOMItem is Outlook.DistListItem)
            {
                var groupItem = (Outlook.DistListItem)OOMItem;
                var userProp = groupItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                groupItem.Save();
            }
            else if (OOMItem is Outlook.PostItem)
            {
                var postItem = (Outlook.PostItem)OOMItem;
                var userProp = postItem.UserProperties.Add(prop.Name, prop.Type, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                userProp.Value = prop.Value;

                if (!UserPropertyPrintable)
                {
                    // Disable print
                    DisablePrintUserProperty(userProp);
                }
                postItem.Save();
            }
        }

        /// <summary>
        /// Reflects over the public properties of the runtime type and assigns null to each. For
        /// value-type properties such as bool, int, DateTime and the enums, reflection stores the
        /// type's default instead. This includes UserProperty, whose setter runs
        /// SetUserProperty(null), so OOMItem must already be null when this runs. The OOMItem field
        /// is not a property and is not touched here.
        /// </summary>
        private void ResetItemProprties()
        {
            System.Type type = this.GetType();
            var properties = type.GetProperties();
            foreach (var item in properties)
            {
                item.SetValue(this, null);
            }
        }

        /// <summary>
        /// Reads an integer attribute from the user property through late-bound IDispatch by
        /// DispID, clears the bit held in PR_ATTR_READONLY, and writes the value back. Non-COM
        /// objects return early because the DispID member syntax only binds on COM objects. For
        /// example, a stored value of 5 gives 5 &amp; ~4 = 1.
        /// </summary>
        private void DisablePrintUserProperty(Outlook.UserProperty userProperty)
        {
            if (!System.Runtime.InteropServices.Marshal.IsComObject(userProperty)) return;
            long PR_ATTR_READONLY = 0x4;
            string PID_PROP_ATTR = "[DispID=107]";
            System.Type t = userProperty.GetType();
            // The value is parsed from its string form, so a non-numeric result throws
            // FormatException here. That exception propagates out of SetUserProperty before the
            // item is saved.
            long intFlags = System.Int64.Parse(t.InvokeMember(PID_PROP_ATTR, System.Reflection.BindingFlags.GetProperty, null, userProperty, null).ToString());
            // Only the 0x4 bit is cleared, and the other bits are written back unchanged.
            intFlags = intFlags & ~PR_ATTR_READONLY;
            object[] args = { intFlags };
            // Writes the masked flags back through the same DispID, as a one-element argument
            // array.
            t.InvokeMember(PID_PROP_ATTR, BindingFlags.SetProperty, null, userProperty, args);
        }

        #endregion [Private methods]
    }
}
