using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Updates item flags in database
    /// </summary>
    public class FastItemUpdateFlags : FastDatabaseBase<Item>
    {
        private Folder m_folder;

        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold limit</param>
        /// <param name="folder">Folder object</param>
        public FastItemUpdateFlags (Database database, int threshold, Folder folder): base(database, threshold)
        {
            // The folder is fixed per instance, so every batch is written against the same folder.
            m_folder = folder;
        }

        /// <summary>
        /// Actual database operation
        /// </summary>
        /// <returns>True on success</returns>
        protected override bool PerformDatabaseOperation()
        {
	        return m_database.UpdateItemFlags(m_folder, m_items);
        }
    }
}
