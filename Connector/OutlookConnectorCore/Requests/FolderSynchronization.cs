/*
 * Request to synchronize a folder given by an entry ID, which may be null; the sync type defaults
 * to Full unless one is passed.
 */
using Zaltavex.OutlookConnectorDefs.Enums;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class FolderSynchronization : Base.RequestBase
	{
		public FolderOperationType FolderSyncType { get; private set; }

		public string EntryID { get; private set; }

		public FolderSynchronization() : this(null)
		{
		}

		public FolderSynchronization(string entryID)
		{
			EntryID = entryID;
			FolderSyncType = FolderOperationType.Full;
		}

		public FolderSynchronization(string entryID, FolderOperationType fldType)
		{
			FolderSyncType = fldType;
			EntryID = entryID;
		}

		public override string GetHashKey()
		{
			// A null or empty ID yields the single key 3_NULL whatever the sync type, so at most
			// one such request waits in the queue.
			if (string.IsNullOrEmpty(EntryID))
				return "3_NULL";

			return string.Format("3_{0}_{1}", FolderSyncType, EntryID);
		}
	} // FolderSynchronization

} // namespace Zaltavex.OutlookConnectorCore.Requests
