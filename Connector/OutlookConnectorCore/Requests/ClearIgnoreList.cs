/*
 * Request to clear the ignore list for one popup folder; its key depends only on that folder's
 * Outlook ID.
 */
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCore.Requests
{
	public class ClearIgnoreList : Base.RequestBase
	{
		public Folder PopupFolder { get; private set; }

		public ClearIgnoreList(Folder folder)
		{
			PopupFolder = folder;
		}

		public override string GetHashKey()
		{
			// The folder must be non-null, because the key reads its Outlook ID.
			return string.Format("200_{0}", PopupFolder.OutlookId);
		}
	} // class ClearIgnoreList

} // namespace Zaltavex.OutlookConnectorCore.Requests
