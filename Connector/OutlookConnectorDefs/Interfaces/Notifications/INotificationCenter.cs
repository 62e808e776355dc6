/*
 * Contract that receives notification logs and ignore-list changes. ItemIgnored takes a Folder,
 * while IgnoreListDeleted takes an entry id string.
 */
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Notifications
{
    public interface INotificationCenter
    {
        void AddNotificationLog(NotificationLog notification);
        void ItemIgnored(Folder folderEntryId);
        void IgnoreListDeleted(string folderEntryId);
    }
}
