/*
 * In-memory log target: Open creates a MemoryStream with a writer, WriteLog appends a flushed
 * line, and CopyTo replays everything written so far into another target as one message. Writes
 * before Open are dropped; Close does nothing, and Dispose releases the writer and the stream.
 */
using System.IO;
using Zaltavex.GarviTra.Interfaces;

namespace Zaltavex.GarviTra.Log
{
    class MemoryLog : ILogTarget
    {
        Stream m_log;
        TextWriter m_writter;

        public Stream GetStream()
        {
            return m_log;
        }

        public void CopyTo(ILogTarget dest)
        {
            // Needs Open first; disposing this reader would also close m_log.
            m_log.Seek(0, SeekOrigin.Begin);
            TextReader rdr = new System.IO.StreamReader(m_log);
            dest.WriteLog(rdr.ReadToEnd());
        }

        public void WriteLog(string msg)
        {
            if (m_writter != null)
            {
                m_writter.WriteLine(msg);
                m_writter.Flush();
            }
        }

        public void Open()
        {
            if(m_log == null)
            {
                m_log = new MemoryStream();
                m_writter = new StreamWriter(m_log);
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            if (m_writter != null)
            {
                m_writter.Flush();
                m_writter.Dispose();
                m_writter = null;
            }
            if(m_log != null)
            {
                m_log.Dispose();
                m_log = null;
            }
        }
    }
}
