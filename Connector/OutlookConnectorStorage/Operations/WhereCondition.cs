/*
 * Implements the memberless IWhereCondition with no state or behaviour of its own.
 */
using Zaltavex.OutlookConnectorStorage.Operations.Base;

namespace Zaltavex.OutlookConnectorStorage.Operations
{
    public class WhereCondition : IWhereCondition
    {
        public WhereCondition()
        {
            
        }
    }
}
