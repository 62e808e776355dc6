/*
 * Models a folder as one node of a tree. Each node carries its ids on the server, in Outlook and
 * in the database, its paths, its kind and share type, the rights the session holds and its sync
 * state. Parent links and DirectSubfolders make the tree: once Parent is set, the parent ids come
 * from it, and before that from the raw ids loaded from storage. FullPath and Name fall back to an
 * encoding of the display forms until a value is assigned, so setting DisplayPath and DisplayName
 * is enough for both. Rights checks only restrict shared folders, and Log walks the subtree depth
 * first.
 */
using System;
using System.Collections.Generic;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorObjects.Objects
{
    /// <summary>
    /// Bits of Folder.SpecialFlags.
    /// </summary>
    public enum SyncFolderFlags
    {
        /// <summary>
        /// A bit of the plain int SpecialFlags, so test it with a bitwise AND rather than by
        /// equality.
        /// </summary>
        Working_On_The_Background = 1
    }

    /// <summary>
    /// A folder of the server, of Outlook or of the database, with its subfolders. DisplayPath is
    /// the readable path with '/' between the levels; FullPath and Name are the IMAP forms of
    /// DisplayPath and DisplayName unless the server gave its own.
    /// </summary>
    public class Folder
    {
        /// <summary>
        /// While null, FullPath is derived from DisplayPath; the same holds for m_name and
        /// DisplayName.
        /// </summary>
        private string m_fullPath;
        private string m_name;

        /// <summary>
        /// The three lists start empty, so callers can add without null checks; their setters are
        /// private, so these instances last for the object's life.
        /// </summary>
        public Folder()
        {
            DirectSubfolders = new List<Folder>();
            PermissionsToSet = new List<UserPermissions>();
            PermissionsToRemove = new List<UserPermissions>();
        }

        #region Identity and paths
        public string FolderId { get; set; }
        public string OutlookId { get; set; }

        /// <summary>
        /// Parent ids as stored in the database; "0" or empty for a top folder.
        /// </summary>
        public string RawFolderParentId { get; set; }
        public string RawOutlookParentId { get; set; }

        /// <summary>
        /// The linked parent wins over the stored raw id, so a folder placed in the tree reports
        /// its parent's current FolderId even when RawFolderParentId differs.
        /// </summary>
        public string ParentFolderId
        {
            get { return Parent != null ? Parent.FolderId : RawFolderParentId; }
        }

        public string OutlookParentId
        {
            get { return Parent != null ? Parent.OutlookId : RawOutlookParentId; }
        }

        public string DisplayPath { get; set; }
        public string DisplayName { get; set; }
        public string OutlookDisplayPath { get; set; }
        public string OutlookDisplayName { get; set; }

        public string FullPath
        {
            // Assigning null clears the override and restores the derived value; for example,
            // DisplayPath "Inbox/Work" with no explicit path yields
            // Conversions.EncodeModifiedBase64("Inbox/Work"), separators included.
            get { return m_fullPath ?? (DisplayPath == null ? null : Conversions.EncodeModifiedBase64(DisplayPath)); }
            set { m_fullPath = value; }
        }

        public string Name
        {
            get { return m_name ?? (DisplayName == null ? null : Conversions.EncodeModifiedBase64(DisplayName)); }
            set { m_name = value; }
        }

        public string Owner { get; set; }
        #endregion

        #region Kind and rights
        public DefaultFolderType DefaultFolderType { get; set; }
        public bool IsDefault { get; set; }
        public ShareType ShareType { get; set; }
        public SessionRights FolderSessionRights { get; set; }
        public List<UserPermissions> PermissionsToSet { get; private set; }
        public List<UserPermissions> PermissionsToRemove { get; private set; }

        public bool IsInbox { get { return DefaultFolderType == DefaultFolderType.Inbox; } }
        public bool IsDrafts { get { return DefaultFolderType == DefaultFolderType.Drafts; } }
        public bool IsOutbox { get { return DefaultFolderType == DefaultFolderType.Outbox; } }
        /// <summary>
        /// Only a folder that is marked IsDefault and has the Event type counts; other calendar
        /// folders return false.
        /// </summary>
        public bool IsDefaultCalendar { get { return IsDefault && DefaultFolderType == DefaultFolderType.Event; } }
        /// <summary>
        /// Anything other than Personal or Archive counts as shared, so any further ShareType value
        /// becomes subject to rights checks.
        /// </summary>
        public bool IsShared { get { return ShareType != ShareType.Personal && ShareType != ShareType.Archive; } }

        /// <summary>
        /// Folders of groupware items (events, contacts, tasks, notes, journal, documents) rather
        /// than mail.
        /// </summary>
        public bool IsGroupware
        {
            get
            {
                // Files folders count as groupware; every type not listed here, mail types
                // included, returns false.
                switch (DefaultFolderType)
                {
                    case DefaultFolderType.Event:
                    case DefaultFolderType.Contact:
                    case DefaultFolderType.Task:
                    case DefaultFolderType.Note:
                    case DefaultFolderType.Journal:
                    case DefaultFolderType.Files:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Each permission reduces to one SessionRights bit tested by HasRight; for example,
        /// CanDeleteFolder needs iaclDeleteMailbox, not iaclDelete.
        /// </summary>
        public bool CanAddItem { get { return HasRight(SessionRights.iaclInsert); } }
        public bool CanChangeItem { get { return HasRight(SessionRights.iaclWrite); } }
        public bool CanDeleteItem { get { return HasRight(SessionRights.iaclDelete); } }
        public bool CanAddFolder { get { return HasRight(SessionRights.iaclCreate); } }
        public bool CanDeleteFolder { get { return HasRight(SessionRights.iaclDeleteMailbox); } }
        public bool CanAdministerFolder { get { return HasRight(SessionRights.iaclAdminister); } }

        /// <summary>
        /// The user's own folders allow everything; shared ones what MYRIGHTS granted.
        /// </summary>
        private bool HasRight(SessionRights right)
        {
            // Every bit of right must be set in FolderSessionRights; a personal or archive folder
            // passes whatever its rights value.
            return !IsShared || (FolderSessionRights & right) == right;
        }
        #endregion

        #region Sync state
        public long UidValidity { get; set; }
        public long HighestModSeq { get; set; }
        public DateTime LastSyncTime { get; set; }

        /// <summary>
        /// EXISTS and UNSEEN counts of the last SELECT.
        /// </summary>
        public int Exists { get; set; }
        /// <summary>
        /// Being nullable, an unknown unseen count stays apart from a count of zero.
        /// </summary>
        public int? Unread { get; set; }

        public bool IsAutomaticallySynchronized { get; set; }
        public bool SyncAllSubFolders { get; set; }
        public bool PrioritySync { get; set; }
        /// <summary>
        /// A bit field; SyncFolderFlags names the bits in use.
        /// </summary>
        public int SpecialFlags { get; set; }
        public bool ABStatus { get; set; }
        public bool IsLinkFolder { get; set; }
        public bool IsGal { get; set; }
        public bool IsNoSelect { get; set; }
        #endregion

        #region Tree
        /// <summary>
        /// Set by the caller; AddSubfolder does not set it, so whoever builds the tree must keep
        /// both links in step, or ParentFolderId falls back to the raw id.
        /// </summary>
        public Folder Parent { get; set; }
        public List<Folder> DirectSubfolders { get; private set; }

        public void AddSubfolder(Folder folder)
        {
            // There is no check for duplicates or cycles; adding the same folder twice makes Log
            // and enumeration visit it twice.
            DirectSubfolders.Add(folder);
        }

        public IEnumerable<Folder> Subfolders()
        {
            // Only the direct children, not the whole subtree, returned as the list itself.
            return DirectSubfolders;
        }

        /// <summary>
        /// Writes this folder and its subtree to the log, one line a folder.
        /// </summary>
        public void Log(string prefix)
        {
            // Example: with prefix "" the root logs at column 0, its children after two spaces and
            // grandchildren after four.
            Logger.Instance.WriteLog(string.Format("{0}{1} (id {2}, outlook id {3}, type {4}, share {5})",
                prefix, DisplayPath, FolderId, OutlookId, DefaultFolderType, ShareType));
            // Recursion depth equals tree depth; a cycle in DirectSubfolders would recurse without
            // end.
            foreach (Folder folder in DirectSubfolders)
            {
                folder.Log(prefix + "  ");
            }
        }
        #endregion
    }
}
