namespace Zaltavex.OutlookConnectorCore.Core.Items.Enums
{
    /// <summary>
    /// Why a step or an item of a folder's item synchronization failed.
    /// </summary>
    public enum ItemSyncTaskFailureCode
    {
        NoError,
        GetLocalChangesList,
        GetRemoteChangesList,
        UserSkipped,
        LocalDeleteItems,
        RemoteFlagsChange,
        RemoteDeleteItems,
        ItemAppendFailed,
        ItemAppendUpdateFailed,
        ItemDownloadFailed,
        AddingItemToOutlookFailed,
        MessageTooLarge,
        MessageAlreadyDeleted
    }
}
