using System;
using System.Text;

namespace Zaltavex.GarviTra.Buffers
{
    /// <summary>
    /// An appendable string with a separate read cursor; writes never move the cursor.
    /// </summary>
    public class StringBuffer
    {
        private StringBuilder m_buffer;
        private int m_position;

        public int Size
        {
            get { return m_buffer.Length; }
        }

        public StringBuffer()
            : this(String.Empty)
        {
        }

        public StringBuffer(string init)
        {
            m_buffer = new StringBuilder(init);
        }

        public void Write(string buffer)
        {
            m_buffer.Append(buffer);
        }

        public string Read(int size)
        {
            string ret = null;
            // Less-than-or-equal, so a read that ends exactly at the end of the buffer succeeds.
            // For a 5-character buffer, Read(5) gives 5 characters and Read(6) gives null.
            if (m_position + size <= m_buffer.Length)
            {
                // Builds the whole string for every read.
                ret = m_buffer.ToString().Substring(m_position, size);
                m_position += size;
            }
            return ret;
        }

        public void ReadReset()
        {
            m_position = 0;
        }
    }
}
