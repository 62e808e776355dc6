/*
 * Request to sync items, scoped by a SyncType plus either a Folder object or an entry ID. The
 * constructors set at most one of the two. FullResync can be true only through the constructor
 * that takes an entry ID and a flag.
 */
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class ItemSynchronization : Base.RequestBase
	{
		public enum SyncType
		{
			AllSubscribed,

			Specified,

			SpecifiedIfSubscribed,

			Standard,

			Priority
		}

		public SyncType FolderSyncType { get; private set; }

		public Folder SyncedFolder { get; private set; }

		public string EntryID { get; private set; }

		public bool FullResync { get; private set; }

		public ItemSynchronization() : this(SyncType.AllSubscribed, null)
		{
		}

		public ItemSynchronization(SyncType type) : this(type, null)
		{
		}

		public ItemSynchronization(Folder folder) : this(SyncType.Specified, folder)
		{
		}

		public ItemSynchronization(string entryID)
		{
			FolderSyncType = SyncType.Specified;
			EntryID = entryID;
			FullResync = false;
		}

		public ItemSynchronization(string entryID, bool full)
		{
			FolderSyncType = SyncType.Specified;
			EntryID = entryID;
			FullResync = full;
		}

		public ItemSynchronization(string entryID, SyncType syncType)
		{
			FolderSyncType = syncType;
			EntryID = entryID;
			FullResync = false;
		}

		/// <summary>
		/// The parameterless, type-only and Folder constructors all end here; EntryID stays null on
		/// this path.
		/// </summary>
		private ItemSynchronization(SyncType syncType, Folder folder)
		{
			FolderSyncType = syncType;
			SyncedFolder = folder;
			FullResync = false;
		}

		public override string GetHashKey()
		{
			// Example: Specified with folder ID F and no entry ID gives 6_Specified_F__False; a
			// missing folder shows as NULL.
			string folderOutlookId = (SyncedFolder == null) ? "NULL" : SyncedFolder.OutlookId;

			return string.Format("6_{0}_{1}_{2}_{3}", FolderSyncType, folderOutlookId, EntryID, FullResync);
		}
	} // class ItemSynchronization

} // namespace Zaltavex.OutlookConnectorCore.Requests
