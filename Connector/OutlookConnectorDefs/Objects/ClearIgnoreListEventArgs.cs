using System;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// The folder whose ignore list the user asked to clear.
    /// </summary>
    public class ClearIgnoreListEventArgs : EventArgs
    {
        public string FolderEntryId { get; private set; }

        public ClearIgnoreListEventArgs(string folderEntryId)
        {
            FolderEntryId = folderEntryId;
        }
    }
}
