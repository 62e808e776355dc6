using System;
using System.IO;
using System.Text;
using Zaltavex.GarviTra.Log;

namespace Zaltavex.OutlookConnectorCommunication.Core
{
    /// <summary>
    /// Reads CRLF-ended lines and fixed-size literals from a StreamOperator, keeping what a read
    /// brought beyond the line for the next call. A closed connection throws IOException.
    /// </summary>
    public class ResponseBuffer
    {
        private readonly Logger.Helper m_log;
        private readonly StreamOperator m_streamOperator;
        private byte[] m_pending = new byte[0];
        private int m_offset;

        public ResponseBuffer(StreamOperator streamOperator)
            : this(null, streamOperator)
        {
        }

        public ResponseBuffer(Logger.Helper log, StreamOperator streamOperator)
        {
            m_log = log;
            m_streamOperator = streamOperator;
        }

        /// <summary>
        /// The next line without its CR LF.
        /// </summary>
        public string GetLine()
        {
            int searched = 0;
            while (true)
            {
                int end = Array.IndexOf(m_pending, (byte)'\n', m_offset + searched);
                if (end >= 0)
                {
                    int length = end - m_offset;
                    if (length > 0 && m_pending[end - 1] == '\r')
                    {
                        length--;
                    }
                    string line = Encoding.UTF8.GetString(m_pending, m_offset, length);
                    m_offset = end + 1;
                    if (m_log != null)
                    {
                        m_log.WriteLog(LogLevel.DebugPriority, "<<< " + (line.Length > 1000 ? line.Substring(0, 1000) + "..." : line));
                    }
                    return line;
                }
                searched = m_pending.Length - m_offset;
                Fill();
            }
        }

        /// <summary>
        /// Exactly size bytes.
        /// </summary>
        public byte[] GetData(int size)
        {
            while (m_pending.Length - m_offset < size)
            {
                Fill();
            }
            byte[] data = new byte[size];
            Array.Copy(m_pending, m_offset, data, 0, size);
            m_offset += size;
            return data;
        }

        /// <summary>
        /// Drops the bytes already consumed and appends one read from the stream.
        /// </summary>
        private void Fill()
        {
            int validBytes;
            byte[] read = m_streamOperator.ReadStream(65536, out validBytes);
            if (validBytes <= 0)
            {
                throw new IOException("Connection closed by the remote side");
            }
            byte[] pending = new byte[m_pending.Length - m_offset + validBytes];
            Array.Copy(m_pending, m_offset, pending, 0, m_pending.Length - m_offset);
            Array.Copy(read, 0, pending, m_pending.Length - m_offset, validBytes);
            m_pending = pending;
            m_offset = 0;
        }
    }
}
