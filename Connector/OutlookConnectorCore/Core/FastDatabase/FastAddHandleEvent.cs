using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;

namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Performs fast event addition
    /// </summary>
    public class FastAddHandleEvent : FastDatabaseBase<Tuple<string, string, string, int>>
    {
        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold limit</param>
        public FastAddHandleEvent (Database database, int threshold): base(database, threshold)
        {
        }

        /// <summary>
        /// Actual database operation
        /// </summary>
        /// <returns>True on success</returns>
        protected override bool PerformDatabaseOperation()
        {
	        // The whole buffered batch of tuples is written in one call.
	        return m_database.AddFolderEvent(m_items);
        }
    }
}
