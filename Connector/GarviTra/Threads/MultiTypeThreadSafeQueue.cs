using System;
using System.Collections.Generic;
using Zaltavex.GarviTra.Interfaces;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A queue shared between threads with two lanes: items put by EnqueuePriority are dequeued
    /// before the standard ones, each lane first-in first-out. Enqueue leaves telling the
    /// listeners to the derived queue (OnNewItemAdded); EnqueuePriority tells them itself.
    /// </summary>
    public class MultiTypeThreadSafeQueue<T> : IQueue<T> where T : class
    {
        private readonly object m_locker = new object();
        private readonly Queue<T> m_priority = new Queue<T>();
        private readonly Queue<T> m_standard = new Queue<T>();

        public event QueueEventDelegate NewItemAdded;

        protected object Locker
        {
            get { return m_locker; }
        }

        public bool IsEmpty
        {
            get { lock (m_locker) { return m_priority.Count == 0 && m_standard.Count == 0; } }
        }

        public int Count
        {
            get { lock (m_locker) { return m_priority.Count + m_standard.Count; } }
        }

        public virtual void Enqueue(T item)
        {
            lock (m_locker)
            {
                m_standard.Enqueue(item);
            }
        }

        public virtual void EnqueuePriority(T item)
        {
            lock (m_locker)
            {
                m_priority.Enqueue(item);
            }
            OnNewItemAdded(EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when both lanes are empty.
        /// </summary>
        public virtual T Dequeue()
        {
            lock (m_locker)
            {
                if (m_priority.Count > 0)
                {
                    return m_priority.Dequeue();
                }
                return m_standard.Count > 0 ? m_standard.Dequeue() : null;
            }
        }

        /// <summary>
        /// The item Dequeue would return, left in the queue; null when empty.
        /// </summary>
        public virtual T Peek()
        {
            lock (m_locker)
            {
                if (m_priority.Count > 0)
                {
                    return m_priority.Peek();
                }
                return m_standard.Count > 0 ? m_standard.Peek() : null;
            }
        }

        public void Clear()
        {
            lock (m_locker)
            {
                m_priority.Clear();
                m_standard.Clear();
            }
        }

        protected void OnNewItemAdded(EventArgs args)
        {
            QueueEventDelegate handler = NewItemAdded;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
