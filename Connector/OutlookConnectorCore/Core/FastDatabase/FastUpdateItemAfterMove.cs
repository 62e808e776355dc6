using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Objects.Events;

namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Implements fast item update after a move
    /// </summary>
    public class FastUpdateItemAfterMove : FastDatabaseBase<Item>
    {
        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold limit</param>
        public FastUpdateItemAfterMove (Database database, int threshold): base(database, threshold)
        {
        }

        /// <summary>
        /// Actual database operation
        /// </summary>
        /// <returns>True on success</returns>
        protected override bool PerformDatabaseOperation()
        {
	        // Every buffered moved item is updated in one database call.
	        return m_database.UpdateItemAfterMove(m_items);
        }
    }
}
