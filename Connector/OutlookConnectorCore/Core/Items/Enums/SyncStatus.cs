namespace Zaltavex.OutlookConnectorCore.Core.Items.Enums
{
    /// <summary>
    /// The step an item synchronization of one folder is in; ItemSyncTask shows it as progress.
    /// </summary>
    public enum SyncStatus
    {
        Initial,
        RemoteChanges,
        LocalChanges,
        RemoteFlagChanges,
        LocalFlagChanges,
        RemoteDelete,
        LocalDelete,
        LocalMove,
        LocalCopied,
        AsyncRequests,
        Finished
    }
}
