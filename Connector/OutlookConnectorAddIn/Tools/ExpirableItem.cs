/*
 * Holds the folder id, entry id, flags and uid of one Outlook item as values set only by its
 * constructors; ExpirableDictionaryWithSearch uses it as its key, and its ContainsId searches
 * EntryId.
 */
using System;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    /// <summary>
    /// Custom expirable item class
    /// </summary>
    public class ExpirableItem
    {
        public string ParentFolderId { get; private set; }
        public string EntryId { get; private set; }
        public long Flags { get; private set; }
        public long Uid { get; private set; }

        /// <summary>
        /// Uid is set only here and in the next constructor; the other two constructors leave it 0.
        /// </summary>
        public ExpirableItem(Item item)
            : this(item.ParentFolder, item.EntryID, item.FlagsNum)
        {
            Uid = item.Uid;
        }

        public ExpirableItem(Item item, string newFolderId)
            : this(item.ParentFolder, newFolderId, item.FlagsNum)
        {
            Uid = item.Uid;
        }

        public ExpirableItem(Folder folder, string entryId, long flags)
        {
            // A null folder leaves ParentFolderId null.
            if (folder != null)
            {
                ParentFolderId = folder.OutlookId;
            }

            EntryId = entryId;
            Flags = flags;
        }

        public ExpirableItem(string parentFolderId, string entryId, long flags)
        {
            ParentFolderId = parentFolderId;
            EntryId = entryId;
            Flags = flags;
        }

    }
}
