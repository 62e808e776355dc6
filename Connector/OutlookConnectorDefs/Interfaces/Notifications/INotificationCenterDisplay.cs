/*
 * Contract for the display side of notifications, which shows logs and ignore-list content and
 * raises ClearIgnoreListClicked with ClearIgnoreListEventArgs when the user asks to clear a list.
 */
using Zaltavex.OutlookConnectorDefs.Objects;
using System.Windows.Forms;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Notifications
{
    public interface INotificationCenterDisplay
    {
        void AddNotificationLog(NotificationLog notification);

        void AddIgnoreListContent(FolderIgnoreListContent content);

        void ItemIgnored(FolderIgnoreListContent ignoredItem);

        void IgnoreListDeleted(string folderEntryId);

        event ClearIgnoreListClickedDelegate ClearIgnoreListClicked;
    }
}
