using System.Collections.Generic;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Core.FastDatabase
{
    /// <summary>
    /// Base class for fast db operations
    /// </summary>
    /// <typeparam name="T">Database standard type</typeparam>
    public abstract class FastDatabaseBase<T>
    {
        /// <summary>
        /// Database object
        /// </summary>
        protected Database m_database;

        /// <summary>
        /// Limit for objects
        /// </summary>
        protected int m_threshold;

        /// <summary>
        /// Internal items
        /// </summary>
        protected List<T> m_items;

        /// <summary>
        /// Determines whether structure was destructed
        /// </summary>
        protected bool m_destructed;

        /// <summary>
        /// This method is called when threshold is met
        /// </summary>
        /// <returns>True on success</returns>
        protected abstract bool PerformDatabaseOperation();

        /// <summary>
        /// Constructor for this structure
        /// </summary>
        /// <param name="database">Database object</param>
        /// <param name="threshold">Threshold for structure</param>
        public FastDatabaseBase(Database database, int threshold)
        {
            m_database = database;
            m_threshold = threshold;
            m_items = new List<T>();
        }

        /// <summary>
        /// Adds an item to structure
        /// </summary>
        /// <param name="item">Item to add</param>
        /// <returns>True on success</returns>
        public bool Add(T item)
        {
            // Add returns true whenever the threshold is not reached, because no write happens
            // then.
            bool success = true;

            DestructCheck();

            m_items.Add(item);

            // With a threshold of 0 or 1, every Add writes immediately.
            if (m_items.Count >= m_threshold)
            {
                success = PerformDatabaseOperation();
                // The buffer is cleared even if the write reports failure, so those items are not
                // retried.
                m_items.Clear();
            }

            return success;
        }

        /// <summary>
        /// Flushes all the remaing items to database
        /// </summary>
        /// <returns>True on success</returns>
        public bool Flush()
        {
            bool success = true;

            DestructCheck();

            // An empty buffer makes no database call and returns true.
            if (m_items.Count > 0)
            {
                success = PerformDatabaseOperation();
                m_items.Clear();
            }

            return success;
        }

        /// <summary>
        /// Marks object for deletion after use
        /// </summary>
        public void Destruct()
        {
            // A second Destruct throws; Destruct does not flush, so unflushed items are never
            // written.
            DestructCheck();
            m_destructed = true;
        }

        /// <summary>
        /// Checks whether an object was destructed
        /// </summary>
        private void DestructCheck()
        {
            if (m_destructed)
            {
                throw new System.InvalidOperationException("Structure destructed");
            }
        }
    }
}
