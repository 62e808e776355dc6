/*
 * Contract for item and folder operations against Outlook, each returning a bool, together with
 * opening a session from a login object and closing it.
 */
using Zaltavex.OutlookConnectorDefs.Enums;

namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    public interface IOutlookAddin
    {
        bool Save(IConnectorItem item);

        bool Delete(IConnectorItem item);

        bool Move(IConnectorItem item, IFolder folder);

        bool Update(IConnectorItem item);

        bool CreateFolder(IFolder folder);

        bool DeleteFolder(IFolder folder);

        bool RenameFolder(IFolder folder);

        bool MoveFolder(IFolder folder, string location);

        IRedemptionSession EstablishSession(object login);

        void CloseSession();
    }
}
