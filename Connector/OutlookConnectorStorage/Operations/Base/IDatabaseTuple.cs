/*
 * Name, value and quoting flag for one column in built SQL.
 */
namespace Zaltavex.OutlookConnectorStorage.Operations.Base
{
    public interface IDatabaseTuple
    {
        string Name { get;}
        object Value { get;}
        bool IsParenthesised { get; }
    }
}
