/*
 * Request to apply one operation to an Outlook folder; only the folder's entry ID is kept, read at
 * construction through the MAPIFolder interface.
 */
using Zaltavex.OutlookConnectorDefs.Enums;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class HandleFolder : Base.RequestBase
	{
		public FolderOperationType FldType { get; private set; }

		public string FolderEntryID { get; private set; }

		public HandleFolder(Outlook.Folder folder, FolderOperationType fldType)
		{
			FldType = fldType;
			FolderEntryID = ((Outlook.MAPIFolder)folder).EntryID;
		}

		public override string GetHashKey()
		{
			// This uses the same 3_ form as FolderSynchronization, so an equal type and entry ID
			// give equal keys, and the queue keeps only the first.
			return string.Format("3_{0}_{1}", FldType, FolderEntryID);
		}
	} // class HandleFolder

} // namespace Zaltavex.OutlookConnectorCore.Requests
