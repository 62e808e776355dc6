using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Performs fast item deletion
    /// </summary>
    public class FastItemDelete : FastDatabaseBase<Item>
    {
        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold limit</param>
        public FastItemDelete (Database database, int threshold): base(database, threshold)
        {
        }

        /// <summary>
        /// Actual database operation
        /// </summary>
        /// <returns>True on success</returns>
        protected override bool PerformDatabaseOperation()
        {
	        // Deletes all buffered items in one database call.
	        return m_database.DeleteItem(m_items);
        }
    }
}
