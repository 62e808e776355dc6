using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    using Zaltavex.GarviTra.Other;

    /// <summary>
    /// Delegate definition for item expiration
    /// </summary>
    /// <typeparam name="ExpirableItem">Item used as a key</typeparam>
    public delegate void ObjectExpiredHandler<ExpirableItem>(object sender, ObjectExpiredEventArgs<ExpirableItem> e);

    /// <summary>
    /// Event arguments class for expiration event handler
    /// </summary>
    /// <typeparam name="ExpirableItem">Item used as a key</typeparam>
    public class ObjectExpiredEventArgs<ExpirableItem> : EventArgs
    {
        /// <summary>
        /// Expired item
        /// </summary>
        public ExpirableItem ExpiredObject { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="expiredObject">Item used as a key</param>
        public ObjectExpiredEventArgs(ExpirableItem expiredObject)
        {
            ExpiredObject = expiredObject;
        }
    }

    /// <summary>
    /// Thread-safe dictionary with expiration of items (for deleting => expired item could be locked).
    /// </summary>
    public sealed class ExpirableDictionaryWithSearch : IDisposable
    {
        #region Members

        /// <summary>
        /// Dictionary for saving key-val couples.
        /// </summary>
        private Dictionary<ExpirableItem, bool> m_dictionary = new Dictionary<ExpirableItem, bool>();

        /// <summary>
        /// List is used for saving queue, so we always know which item should be removed as first.
        /// </summary>
        private List<Tuple<ExpirableItem, DateTime>> m_list = new List<Tuple<ExpirableItem, DateTime>>();

        /// <summary>
        /// Locker object (for locking m_dictionary and m_list objects)
        /// </summary>
        private readonly object m_locker = new object();

        /// <summary>
        /// Locker for lock with m_handler
        /// </summary>
        private readonly object m_handlerLocker = new object();

        /// <summary>
        /// Checking for isDisposed object.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Timer for checking expiration of items in the dictionary
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// Expiration time in milliseconds 
        /// </summary>
        private int m_expiration;

        #endregion

        #region Properties / Events

        /// <summary>
        /// Raised for each expired item after it was removed from the dictionary.
        /// Expiration is processed by the timer and on calls of Add and ContainsId.
        /// </summary>
        public event ObjectExpiredHandler<ExpirableItem> ObjectExpired
        {
            add
            {
                lock (m_handlerLocker)
                {
                    m_objectExpired += value;
                }
            }
            remove
            {
                lock (m_handlerLocker)
                {
                    m_objectExpired -= value;
                }
            }
        }

        #endregion

        #region Lockable private methods

        /// <summary>
        /// Locker for accesing resource (dictionary, queue), automatically locks and unlocks
        /// </summary>
        private object Locker
        {
            get
            {
                return m_locker;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Constructor automatically starts timer to check expiration of items
        /// </summary>
        /// <param name="expirationTime">Expiration time in milliseconds</param>
        public ExpirableDictionaryWithSearch(int expirationTime)
        { 
            m_expiration = expirationTime;

            CreateTimer();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Add new item and value to the dictionary + to the queue
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="val">Value</param>
        public void Add(ExpirableItem key, bool val)
        {
            // Expired entries are purged before adding, so a key whose old entry has just expired
            // can be stored again with a fresh timestamp.
            ProcessExpiration();

            lock (Locker)
            {
                // A duplicate key is ignored and keeps its original timestamp and value; re-adding
                // does not extend its lifetime.
                if (!m_dictionary.ContainsKey(key))
                {
                    // The list stays in insertion order, which is also timestamp order, and
                    // ProcessExpiration relies on that to stop at the first entry that is still
                    // fresh.
                    m_list.Add(new Tuple<ExpirableItem, DateTime>(key, DateTime.Now));
                    m_dictionary.Add(key, val);
                }
            }
            
        }

        /// <summary>
        /// Try to get value out of the dictionary
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="val">Value</param>
        /// <returns>true (success), false (error)</returns>
        public bool TryGetValue(ExpirableItem key, out bool val)
        {
            // No expiration runs here, so an entry past its lifetime can still be found until the
            // timer or Add or ContainsId purges it.
            lock (Locker)
            {
                return m_dictionary.TryGetValue(key, out val);
            }
        }

        /// <summary>
        /// Returns true if dictionary contains key defined in the parameter
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>true (ok), false (failed)</returns>
        public bool ContainsKey(ExpirableItem key)
        {
            lock (Locker)
            {
                return m_dictionary.ContainsKey(key);
            }
        }

        /// <summary>
        /// Returns true if dictionary is empty.
        /// </summary>
        /// <returns>true (empty), false(not empty)</returns>
        public bool IsEmpty()
        {
            lock (Locker)
            {
                return m_dictionary.Count == 0;
            }
        }

        /// <summary>
        /// Returns true if the entry id of any stored item contains the given id
        /// </summary>
        public bool ContainsId(string entryId)
        {
            ProcessExpiration();
            
            lock (Locker)
            {
                try
                { 
                    // This is a substring match on EntryId, not equality, and a null entryId or
                    // null EntryId throws inside the query, which the catch turns into false.
                    return (m_dictionary.Keys.Where(d=>d.EntryId.Contains(entryId)).Count() > 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this runs concurrently
        /// with callers, which is why all state access goes through the lock.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            ProcessExpiration();
        }

        /// <summary>
        /// Create timer to remove old items
        /// </summary>
        private void CreateTimer()
        {
            if (m_timer != null)
            {
                DestroyTimer();
            }
            
            //Every "m_expiration" ms the timer will call a method to process expiriation of items
            m_timer = new Timer(m_expiration);
            m_timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
            m_timer.Start();
        }

        /// <summary>
        /// Destroy timer
        /// </summary>
        private void DestroyTimer()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer.Dispose();
                m_timer = null;
            }
        }

        #endregion

        #region Other

        /// <summary>
        /// Event which is raised when item is expired
        /// </summary>
        private ObjectExpiredHandler<ExpirableItem> m_objectExpired;

        /// <summary>
        /// Raise event for item expiration
        /// </summary>
        /// <param name="e">Expired item</param>
        private void OnObjectExpired(ObjectExpiredEventArgs<ExpirableItem> e)
        {
            ObjectExpiredHandler<ExpirableItem> objectExpiredEvent = null;
            // The handler is copied under its own lock and invoked outside it, so subscribers may
            // subscribe or unsubscribe from the callback without deadlocking.
            lock (m_handlerLocker)
            {
                objectExpiredEvent = m_objectExpired;
            }
            if (objectExpiredEvent != null)
            {
                objectExpiredEvent(this, e);
            }
        }

        /// <summary>
        /// Process expiration of expired items, raises OnObjectExpired event for each expired item
        /// </summary>
        private void ProcessExpiration()
        {
            //locker for dictionary and queue
            List<ExpirableItem> toRemove = new List<ExpirableItem>();

            lock (Locker)
            {
                DateTime now = DateTime.Now;
                int expCount = 0;
                // Because entries are ordered oldest first, counting stops at the first entry
                // younger than the lifetime; everything before it is expired.
                foreach (var item in m_list)
                {
                    TimeSpan difference = now.Subtract(item.Item2);
                    if (difference.TotalMilliseconds < m_expiration)
                    {
                        break;
                    }
                    expCount++;
                }

                if (expCount > 0)
                {
                    // Removing from the end of the expired prefix backwards keeps the remaining
                    // indices valid, so events fire newest-expired first.
                    for (int i = expCount; i>0; i--)
                    {
                        ExpirableItem key = m_list[i - 1].Item1;
                        m_dictionary.Remove(key);
                        m_list.RemoveAt(i - 1);
                        toRemove.Add(key);
                    }
                }
            }

            //raising events for removed items (outside of the lock)
            foreach(var item in toRemove)
            {
                OnObjectExpired(new ObjectExpiredEventArgs<ExpirableItem>(item));
            }
        }

        /// <summary>
        /// Dispose the object and its timer
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method for IDisposable pattern
        /// </summary>
        /// <param name="disposing">Is disposing running? (isn't destructor running?)</param>
        private void Dispose(bool disposing)
        {
            // Only the timer is released; calls after Dispose still work on the collections, but
            // no timer-driven expiration happens any more.
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    DestroyTimer();
                }
                m_isDisposed = true;
            }
        }

        #endregion
    }
}
