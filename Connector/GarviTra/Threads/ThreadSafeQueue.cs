using System;
using System.Collections.Generic;
using Zaltavex.GarviTra.Interfaces;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A first-in first-out queue shared between threads. NewItemAdded is raised after each
    /// Enqueue, outside the lock.
    /// </summary>
    public class ThreadSafeQueue<T> : IQueue<T> where T : class
    {
        private readonly Queue<T> m_queue = new Queue<T>();

        public event QueueEventDelegate NewItemAdded;

        public bool IsEmpty
        {
            get { lock (m_queue) { return m_queue.Count == 0; } }
        }

        public int Count
        {
            get { lock (m_queue) { return m_queue.Count; } }
        }

        public void Enqueue(T item)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(item);
            }
            QueueEventDelegate handler = NewItemAdded;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            lock (m_queue)
            {
                return m_queue.Count > 0 ? m_queue.Dequeue() : null;
            }
        }

        public void Clear()
        {
            lock (m_queue)
            {
                m_queue.Clear();
            }
        }
    }
}
