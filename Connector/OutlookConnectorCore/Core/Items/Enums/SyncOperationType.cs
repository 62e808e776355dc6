namespace Zaltavex.OutlookConnectorCore.Core.Items.Enums
{
    /// <summary>
    /// What an item queued in an ItemSyncTask waits for: a download from the server or an upload
    /// to it.
    /// </summary>
    public enum SyncOperationType
    {
        Fetch,
        Append
    }
}
