using System.Collections.Generic;
using System.Linq;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A dictionary shared between threads. Add of a key already held replaces its value.
    /// </summary>
    public class ThreadSafeCollection<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_items = new Dictionary<TKey, TValue>();

        public int Count
        {
            get { lock (m_items) { return m_items.Count; } }
        }

        public TValue this[TKey key]
        {
            get { lock (m_items) { return m_items[key]; } }
            set { lock (m_items) { m_items[key] = value; } }
        }

        public void Add(TKey key, TValue value)
        {
            lock (m_items)
            {
                m_items[key] = value;
            }
        }

        public bool Remove(TKey key)
        {
            lock (m_items)
            {
                return m_items.Remove(key);
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (m_items)
            {
                return m_items.ContainsKey(key);
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (m_items)
            {
                return m_items.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// One of the keys held (the oldest while none was removed); callers use it when one is held.
        /// </summary>
        public TKey First()
        {
            lock (m_items)
            {
                return m_items.Keys.First();
            }
        }
    }
}
