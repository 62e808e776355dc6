/*
 * Empty marker interface that declares no members for implementers to supply.
 */
namespace Zaltavex.OutlookConnectorStorage.Operations.Base
{
    public interface IWhereCondition
    {
    }
}
