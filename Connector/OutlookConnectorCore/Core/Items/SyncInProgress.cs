using System;
using System.Windows.Forms;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCore.Core.Items.Enums;
using Zaltavex.OutlookConnectorDefs.Objects;
namespace Zaltavex.OutlookConnectorCore.Core.Items
{
    /// <summary>
    /// Implements an object which tracks files being synced
    /// </summary>
    public class SyncInProgress
    {
        /// <summary>
        /// Access goes through Locker; Count reads the dictionary without taking it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ItemSyncTask> m_hash;
        private readonly object m_locker = new object();
        private OutlookConnectorDefs.Interfaces.Core.ILoader m_loader;

        /// <summary>
        /// Creates an instance of this object
        /// </summary>
        /// <param name="loader">Loader object</param>
        public SyncInProgress(OutlookConnectorDefs.Interfaces.Core.ILoader loader)
        {
            m_loader = loader;
            m_hash = new System.Collections.Generic.Dictionary<string, ItemSyncTask>();
        }

        /// <summary>
        /// Gets amount of elements in hash
        /// </summary>
        public int Count => m_hash.Count;

        /// <summary>
        /// Locker for thread safety
        /// </summary>
        protected object Locker => m_locker;

        /// <summary>
        /// Checks if key contains
        /// </summary>
        /// <param name="key">Key to check with</param>
        /// <returns>True if key is present</returns>
        public bool ContainsKey(string key)
        {
	        lock (Locker)
	        {
		        return m_hash.ContainsKey(key);
	        }
        }

        /// <summary>
        /// Tries to get value if exists
        /// </summary>
        /// <param name="key">Key of the associated value</param>
        /// <param name="val">Value gathered from the hash</param>
        /// <returns>True if value can be found</returns>
        public bool TryGetValue(string key, out ItemSyncTask val)
        {
	        lock (Locker)
	        {
		        return m_hash.TryGetValue(key, out val);
	        }
        }

        /// <summary>
        /// Appends a key-value pair
        /// </summary>
        /// <param name="key">Key to use to append the data</param>
        /// <param name="val">Value to append</param>
        public void Add(string key, ItemSyncTask val)
        {
	        lock (Locker)
	        {
		        // The icon switches on only for the transition from empty to one entry.
		        if (m_hash.Count == 0)
		        {
			        m_loader.ChangeItemSyncIcon(true);
		        }

		        // Dictionary.Add throws on a duplicate key; by then the icon may already have been
		        // switched on.
		        m_hash.Add(key, val);
	        }
        }

        /// <summary>
        /// Removes an item
        /// </summary>
        /// <param name="key">Key to remove</param>
        public void Remove(string key)
        {
	        lock (Locker)
	        {
		        m_hash.Remove(key);

		        // The icon switches off only when the last entry is removed; removing a missing
		        // key on an empty map switches it off again.
		        if (m_hash.Count == 0)
		        {
			        m_loader.ChangeItemSyncIcon(false);
		        }
	        }
        }
    }
}
