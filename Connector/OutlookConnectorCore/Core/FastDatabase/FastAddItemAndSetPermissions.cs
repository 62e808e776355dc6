using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Performs fast item parsing and permissions setting
    /// </summary>
    public class FastAddItemAndSetPermissions : FastDatabaseBase<Item>
    {
        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold limit</param>
        public FastAddItemAndSetPermissions (Database database, int threshold): base (database, threshold)
        {
        }

        /// <summary>
        /// Actual database operation
        /// </summary>
        /// <returns>True on success</returns>
        protected override bool PerformDatabaseOperation()
        {
	        // Items and their permissions are stored for the whole buffered batch in one call.
	        return m_database.AddItemAndSetPermissions (m_items);
        }
    }
}
