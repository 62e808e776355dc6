/*
 * Request that carries one Outlook event with its folder, item and other-folder entry IDs; all
 * four values together form the key.
 */
using Zaltavex.OutlookConnectorDefs.Enums;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class HandleEvent : Base.RequestBase
	{
		public EventType EvnType { get; private set; }

		public string FolderEntryID { get; private set; }

		public string ItemEntryID { get; private set; }

		public string OtherEntryId { get; private set; }

		public HandleEvent(EventType evnType, string folderEntryID, string itemEntryID, string originalFolderEntryId)
		{
			EvnType = evnType;
			FolderEntryID = folderEntryID;
			ItemEntryID = itemEntryID;
			OtherEntryId = originalFolderEntryId;

			// A null item ID becomes empty, and string.Format prints the other null IDs as empty
			// as well.
			if (itemEntryID == null)
				ItemEntryID = "";
		}

		public override string GetHashKey()
		{
			// Example: event X, folder F, no item and no other ID give 4_X_F__.
			return string.Format("4_{0}_{1}_{2}_{3}", EvnType, FolderEntryID, ItemEntryID, OtherEntryId);
		}

	} // class HandleEvent

} // namespace Zaltavex.OutlookConnectorCore.Requests
