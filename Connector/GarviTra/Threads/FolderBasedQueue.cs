using System;
using System.Collections.Generic;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A queue shared between threads that keeps one first-in first-out queue a folder, in a
    /// priority lane and a standard lane. Dequeue empties the priority lane first. Within a lane
    /// it takes from the folder set by SetFolder (the one the user looks at) while that folder has
    /// items, else from the folder that has waited longest, until that folder is empty, so the
    /// items of one folder come together. Seal stops new items; those already queued stay.
    /// </summary>
    public class FolderBasedQueue<T> where T : class
    {
        private readonly object m_locker = new object();
        private readonly Lane m_priority = new Lane();
        private readonly Lane m_standard = new Lane();
        private string m_folder;
        private bool m_sealed;

        public event FolderQueueEventDelegate NewItemAdded;

        public bool IsSealed
        {
            get { lock (m_locker) { return m_sealed; } }
        }

        public bool IsEmpty
        {
            get { lock (m_locker) { return m_priority.Count == 0 && m_standard.Count == 0; } }
        }

        public void Enqueue(string folderId, T item)
        {
            Add(m_standard, folderId, item);
        }

        public void EnqueuePriority(string folderId, T item)
        {
            Add(m_priority, folderId, item);
        }

        /// <summary>
        /// Prefers the folder's items from now on; null prefers none.
        /// </summary>
        public void SetFolder(string folderId)
        {
            lock (m_locker)
            {
                m_folder = folderId;
            }
        }

        public void Seal()
        {
            lock (m_locker)
            {
                m_sealed = true;
            }
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            lock (m_locker)
            {
                return m_priority.Take(m_folder) ?? m_standard.Take(m_folder);
            }
        }

        private void Add(Lane lane, string folderId, T item)
        {
            lock (m_locker)
            {
                if (m_sealed)
                {
                    return;
                }
                lane.Add(folderId ?? string.Empty, item);
            }
            FolderQueueEventDelegate handler = NewItemAdded;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private class Lane
        {
            /// <summary>
            /// Folders with items, in the order their first waiting item came.
            /// </summary>
            private readonly List<string> m_order = new List<string>();
            private readonly Dictionary<string, Queue<T>> m_queues = new Dictionary<string, Queue<T>>();

            public int Count { get; private set; }

            public void Add(string folderId, T item)
            {
                Queue<T> queue;
                if (!m_queues.TryGetValue(folderId, out queue))
                {
                    queue = new Queue<T>();
                    m_queues.Add(folderId, queue);
                    m_order.Add(folderId);
                }
                queue.Enqueue(item);
                Count++;
            }

            public T Take(string preferredFolderId)
            {
                if (Count == 0)
                {
                    return null;
                }
                string folderId = preferredFolderId != null && m_queues.ContainsKey(preferredFolderId) ? preferredFolderId : m_order[0];
                Queue<T> queue = m_queues[folderId];
                T item = queue.Dequeue();
                Count--;
                if (queue.Count == 0)
                {
                    m_queues.Remove(folderId);
                    m_order.Remove(folderId);
                }
                return item;
            }
        }
    }
}
