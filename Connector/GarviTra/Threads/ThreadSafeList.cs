using System.Collections.Generic;

namespace Zaltavex.GarviTra.Threads
{
    /// <summary>
    /// A list that several threads add to; ToArray gives a copy to read.
    /// </summary>
    public class ThreadSafeList<T>
    {
        private readonly List<T> m_list = new List<T>();

        public int Count
        {
            get { lock (m_list) { return m_list.Count; } }
        }

        public void Add(T item)
        {
            lock (m_list)
            {
                m_list.Add(item);
            }
        }

        public T[] ToArray()
        {
            lock (m_list)
            {
                return m_list.ToArray();
            }
        }
    }
}
