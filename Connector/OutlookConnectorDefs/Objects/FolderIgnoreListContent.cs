namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// How many items of a folder are in the ignore list, for the notification centre.
    /// </summary>
    public class FolderIgnoreListContent
    {
        public string FolderEntryId { get; private set; }

        public string FolderName { get; private set; }

        public int Count { get; private set; }

        public FolderIgnoreListContent(string folderEntryId, string folderName, int count)
        {
            FolderEntryId = folderEntryId;
            FolderName = folderName;
            Count = count;
        }
    }
}
