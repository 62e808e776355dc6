/*
 * Exposes a .NET stream to COM as an IStream so the MAPI converter session can read MIME from it
 * or write MIME into it. The constructor chooses between two modes. With a wrapped Stream, the
 * IStream methods forward to m_stream; otherwise they act on the inherited MemoryStream, which
 * callers can then rewind and read as an ordinary Stream. Read, Write, Seek, SetSize and Stat do
 * the work and report counts and positions through optional native pointers. Clone, LockRegion,
 * UnlockRegion and Revert throw NotSupportedException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    public class ManagedIStream : MemoryStream, IStream
    {
        /// <summary>
        /// Set only by the Stream constructor; when it is non-null, every IStream method below
        /// works on it instead of on the inherited MemoryStream.
        /// </summary>
        private Stream m_stream = null;

        public ManagedIStream()
        { }

        /// <summary>
        /// The MemoryStream wraps the given array at a fixed size, so writes past its end throw
        /// NotSupportedException.
        /// </summary>
        public ManagedIStream(byte[] data) : base(data)
        { }

        /// <summary>
        /// In this mode the inherited Stream members, such as Position, Length and Read(byte[],
        /// int, int), still act on the empty base MemoryStream; only the IStream methods reach the
        /// wrapped stream.
        /// </summary>
        public ManagedIStream(Stream stream)
        {
            m_stream = stream ?? throw new ArgumentNullException("ioStream");
        }

        /// <summary>
        /// Reads up to bufferSize bytes into the start of buffer; fewer bytes, or zero at the end
        /// of the stream, is not an error. The count is written to bytesReadPtr as a 32-bit value
        /// when COM supplies that pointer.
        /// </summary>
        public void Read(byte[] buffer, int bufferSize, IntPtr bytesReadPtr)
        {
            int count = 0;

            if (m_stream != null)
            {
                count = m_stream.Read(buffer, 0, bufferSize);
            }
            else
            {
                count = base.Read(buffer, 0, bufferSize);
            }

            if (bytesReadPtr != IntPtr.Zero)
            {
                Marshal.WriteInt32(bytesReadPtr, count);
            }
        }

        /// <summary>
        /// For a wrapped stream, maps COM STREAM_SEEK origins to SeekOrigin and throws for any
        /// other origin. The inherited stream casts origin directly, which works because
        /// STREAM_SEEK_SET, CUR and END are 0, 1 and 2, the same values as Begin, Current and End.
        /// The new position is reported as a 64-bit value when a pointer is given.
        /// </summary>
        public void Seek(long offset, int origin, IntPtr newPositionPtr)
        {
            long newPosition = 0;

            if (m_stream != null)
            {
                SeekOrigin seekOrigin = SeekOrigin.End;
                switch(origin)
                {
                    case StreamConsts.STREAM_SEEK_SET:
                        seekOrigin = SeekOrigin.Begin;
                        break;
                    case StreamConsts.STREAM_SEEK_CUR:
                        seekOrigin = SeekOrigin.Current;
                        break;
                    case StreamConsts.STREAM_SEEK_END:
                        seekOrigin = SeekOrigin.End;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("origin");
                }

                newPosition = m_stream.Seek(offset, seekOrigin);
            }
            else
            {
                newPosition = base.Seek(offset, (SeekOrigin)origin);
            }

            if (newPositionPtr != IntPtr.Zero)
            {
                Marshal.WriteInt64(newPositionPtr, newPosition);
            }
        }

        public void SetSize(long libNewSize)
        {
            // Resizes the wrapped stream when there is one, otherwise the inherited MemoryStream.
            if (m_stream != null)
            {
                m_stream.SetLength(libNewSize);
            }
            else
            {
                base.SetLength(libNewSize);
            }
        }

        /// <summary>
        /// Fills only the size for the inherited stream. For a wrapped stream it also sets the type
        /// and an access mode. READ is 0, so a read-only stream reports grfMode 0 and a read-write
        /// one reports 2; a stream that can neither read nor write throws IOException.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG streamStats, int grfStatFlag)
        {
            streamStats = new System.Runtime.InteropServices.ComTypes.STATSTG();

            if (m_stream != null)
            {
                streamStats.cbSize = m_stream.Length;

                streamStats.type = (int)STGTY.STGTY_STREAM;

                // Map ManagedIStream access values to transacted streams STGM values
                streamStats.grfMode = (int)STGM.DIRECT;


                if (m_stream.CanRead && m_stream.CanWrite)
                {
                    streamStats.grfMode |= (int)STGM.READWRITE;
                }
                else if (m_stream.CanRead)
                {
                    streamStats.grfMode |= (int)STGM.READ;
                }
                else if (m_stream.CanWrite)
                {
                    streamStats.grfMode |= (int)STGM.WRITE;
                }
                else
                {
                    throw new System.IO.IOException("");
                }
            }
            else
            {
                streamStats.cbSize = base.Length;
            }
        }

        /// <summary>
        /// Stream.Write either writes all bufferSize bytes or throws, so bufferSize itself is
        /// reported as the count written.
        /// </summary>
        public void Write(byte[] buffer, int bufferSize, IntPtr bytesWrittenPtr)
        {
            if (m_stream != null)
            {
                m_stream.Write(buffer, 0, bufferSize);
            }
            else
            {
                base.Write(buffer, 0, bufferSize);
            }

            if (bytesWrittenPtr != IntPtr.Zero)
            {
                Marshal.WriteInt32(bytesWrittenPtr, bufferSize);
            }
        }

        #region  Non Essential Methods

        /// <summary>
        /// COM callers see the NotSupportedException thrown here and by the locking and revert
        /// methods as a failed HRESULT.
        /// </summary>
        public void Clone(out IStream streamCopy)
        {
            streamCopy = null;
            throw new NotSupportedException();
        }

        public void CopyTo(IStream targetStream, long bufferSize, IntPtr buffer, IntPtr bytesWrittenPtr)
        {
        }

        /// <summary>
        /// Returns without flushing either the wrapped or the inherited stream.
        /// </summary>
        public void Commit(int flags)
        { }

        public void LockRegion(long offset, long byteCount, int lockType)
        {
            throw new NotSupportedException();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long offset, long byteCount, int lockType)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region  macros and constants

        /// <summary>
        /// DIRECT, READ and FAILIFTHERE all equal 0, so OR-ing them in changes nothing and a bit
        /// test cannot detect them.
        /// </summary>
        [System.Flags]
        public enum STGM
        {
            DIRECT = 0x00000000,
            TRANSACTED = 0x00010000,
            SIMPLE = 0x08000000,
            READ = 0x00000000,
            WRITE = 0x00000001,
            READWRITE = 0x00000002,
            SHARE_DENY_NONE = 0x00000040,
            SHARE_DENY_READ = 0x00000030,
            SHARE_DENY_WRITE = 0x00000020,
            SHARE_EXCLUSIVE = 0x00000010,
            PRIORITY = 0x00040000,
            DELETEONRELEASE = 0x04000000,
            NOSCRATCH = 0x00100000,
            CREATE = 0x00001000,
            CONVERT = 0x00020000,
            FAILIFTHERE = 0x00000000,
            NOSNAPSHOT = 0x00200000,
            DIRECT_SWMR = 0x00400000
        }

        /// <summary>
        /// Seek uses only the STREAM_SEEK values here, which follow the COM numbering 0, 1 and 2.
        /// </summary>
        public sealed class StreamConsts
        {
            // Lock Types
            public const int LOCK_WRITE = 1;       // Prevents opening the stream in write mode or with exclusive access
            public const int LOCK_EXCLUSIVE = 2;      // Prevents opening the stream in any mode
            public const int LOCK_ONLYONCE = 4;

            // Stat() method flags
            public const int STATFLAG_DEFAULT = 0;
            public const int STATFLAG_NONAME = 1;
            public const int STATFLAG_NOOPEN = 2;

            // Commit() method constants
            public const int STGC_DEFAULT = 0;
            public const int STGC_OVERWRITE = 1;
            public const int STGC_ONLYIFCURRENT = 2;
            public const int STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4;

            public const int STREAM_SEEK_SET = 0;
            public const int STREAM_SEEK_CUR = 1;
            public const int STREAM_SEEK_END = 2;
        }

        // From Wtypes.h
        public enum STGTY
        {
            STGTY_STORAGE = 1,
            STGTY_STREAM = 2,
            STGTY_LOCKBYTES = 3,
            STGTY_PROPERTY = 4
        }
        #endregion
    }
}
