/*
 * Contract for update notifications: available, ready or current, download percentage, an invalid
 * update, an update icon, and quitting Outlook.
 */
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Core
{
    public interface IUpdateController
    {
        void ShowUpdateIsAvailable(UpdatePackage updatePackage, string currentVersion);

        void ShowUpdateReadyDialog(UpdatePackage updatePackate);

        void ShowUpdateIsCurrent();

        void DisplayPercentage(int percentage);

        void InvalidUpdate();

        void CreateUpdateIcon();

        void DestroyUpdateIcon();

        void QuitOutlook();
    }
}
