/*
 * Wraps one stream for byte and UTF-8 reads and writes. Initialize sets the timeouts and Dispose
 * releases the stream. AttachStream replaces the stream without closing the old one. Reads and
 * writes use m_stream directly, so after Dispose sets it to null they throw
 * NullReferenceException.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Text;

namespace Zaltavex.OutlookConnectorCommunication.Core
{
    public class StreamOperator : IDisposable
    {
        private Stream m_stream;
        private byte[] m_readBuffer = new byte[4096];
        private byte[] m_writeBuffer = new byte[4096];

        public StreamOperator(Stream stream)
        {
            AttachStream(stream);
        }

        public void Initialize(int readTimeout, int writeTimeout)
        {
            // Throws when no stream is attached, for example after Dispose.
            if (m_stream != null)
            {
                m_stream.ReadTimeout = readTimeout;
                m_stream.WriteTimeout = writeTimeout;
            }
            else
            {
                throw new Exception("Stream is null");
            }            
        }

        public void AttachStream(Stream stream)
        {
            m_stream = stream;
        }

        public byte[] ReadStream(int size, out int validBytes)
        {
            validBytes = 0;
            // The array is always size long, but only the first validBytes entries hold data. A
            // single Read may deliver fewer bytes, and 0 means end of stream or an unreadable
            // stream.
            var buffer = new byte[size];
            if (m_stream.CanRead)
            {
                validBytes = m_stream.Read(buffer, 0, buffer.Length);
            }            
            return buffer;
        }

        public bool WriteStream(string message)
        {
            return WriteStream(Encoding.UTF8.GetBytes(message));
        }

        public bool WriteStream(byte[] message)
        {
            // A null message throws here at message.Length.
            return WriteStream(message, message.Length);
        }

        public bool WriteStream(byte[] message, int validBytes)
        {
            var success = true;
            if (m_stream.CanWrite)
            {
                m_stream.Write(message, 0, validBytes);
                // Flushing after every write sends the bytes on before the method returns.
                m_stream.Flush();
            }
            else
            {
                success = false;
            }
            return success;
        }

        public void Dispose()
        {
            // Close errors are swallowed, so Dispose never throws. A second call finds m_stream
            // null and only suppresses finalization.
            try
            {
                if (m_stream != null)
                {
                    if (m_stream is SslStream)
                    {
                        ((SslStream)m_stream).Close();
                    }
                    else
                    {
                        m_stream.Close();
                    }

                    m_stream.Dispose();
                    m_stream = null;
                }
                GC.SuppressFinalize(this);
            }
            catch (Exception)
            {

            }
        }
    }
}
