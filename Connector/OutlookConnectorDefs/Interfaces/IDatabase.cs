/*
 * Contract for item bookkeeping in which items are reserved or committed, each state can be
 * queried, and items are deleted or cleared per folder or entirely.
 */
namespace Zaltavex.OutlookConnectorDefs.Interfaces
{
    public interface IDatabase
    {
        bool Reserve(IConnectorItem item);

        bool Commit(IConnectorItem item);

        bool Delete(IConnectorItem item);

        bool IsReserved(IConnectorItem item);

        bool IsCommited(IConnectorItem item);

        void ClearAll(IFolder folder);

        void Clear();
    }
}
