/*
 * Reads bytes in sequence from a private copy of an array, with a read pointer that advances on
 * each pop and returns to zero on Reset or InsertBytes. Peek(int) does the bounds check, Pop and
 * PopToEnd build on it, and PopByte builds on Pop, so every read succeeds whole or fails without
 * moving the pointer.
 */
using System;

namespace Zaltavex.GarviTra.Buffers
{
    public class ByteBuffer
    {
        private byte[] m_inputArray;
        private int m_pointer;
        private int m_length;

        public byte[] OriginalData
        {
            get
            {
                return m_inputArray;
            }
        }

        public int AvailableBytes
        {
            get
            {
                return m_length - m_pointer;
            }
        }

        public int Size
        {
            get
            {
                if (m_inputArray == null)
                    return 0;

                return m_inputArray.Length;
            }
        }

        /// <summary>
        /// Copies the whole array; a null argument throws when its Length is read.
        /// </summary>
        public ByteBuffer(byte[] inputArray)
        {
            InsertBytes(inputArray, inputArray.Length);
        }

        /// <summary>
        /// Leaves the array null, so Size is 0, Peek returns null and every pop returns null or
        /// throws until InsertBytes runs.
        /// </summary>
        public ByteBuffer()
        {
        }

        public bool Has(int size)
        {
            return m_pointer + size <= m_length;
        }

        public byte? Peek()
        {
            if (m_pointer < m_length)
                return m_inputArray[m_pointer];
            else
                return null;
        }

        /// <summary>
        /// Replaces any earlier contents with a copy of the first validBytes bytes and rewinds;
        /// validBytes 3 from a 10-byte array gives Size 3.
        /// </summary>
        public void InsertBytes(byte[] inputArray, int validBytes)
        {
            m_inputArray = new byte[m_length = validBytes];
            Array.Copy(inputArray, m_inputArray, validBytes);
            Reset();
        }

        public bool PopByte(out byte popByte)
        {
            popByte = 0;
            bool ret = false;
            byte[] data = Pop(1);
            if (data != null && data.Length != 0)
            {
                popByte = data[0];
                ret = true;
            }
            return ret;
        }

        public byte PopByte()
        {
            byte ret = 0;
            byte[] data = Pop(1);
            if (data != null && data.Length != 0)
            {
                ret = data[0];
            }
            else
            {
               throw new Exception("Empty buffer"); 
            }
            return ret;
        }

        public byte[] Peek(int size)
        {
            byte[] ret = null;
            // A size of zero or less gives null rather than an empty array, as does a read past
            // the end: with 5 bytes and the pointer at 3, Peek(2) succeeds and Peek(3) gives null.
            if (size > 0 && m_pointer + size <= m_length)
            {
                ret = new byte[size];
                Buffer.BlockCopy(m_inputArray, m_pointer, ret, 0, size);
            }
            return ret;
        }

        /// <summary>
        /// Pop n-bytes from buffer
        /// </summary>
        /// <param name="size">number of bytes to remove</param>
        /// <returns>null when fail or data, when success</returns>
        public byte[] Pop(int size)
        {
            byte[] data = null;
            if ((data = Peek(size)) != null)
            {
                m_pointer += size;
            }
            return data;
        }

        /// <summary>
        /// pops remaining bytes into buffer
        /// </summary>
        /// <returns>null when fail, data when success</returns>
        public byte[] PopToEnd()
        {
            byte[] ret = null;
            // When nothing remains, dataBytes is 0 and Peek returns null, so a fully read buffer
            // yields null rather than an empty array.
            int dataBytes = m_length - m_pointer;
            if ((ret = Peek(dataBytes)) != null)
            {
                m_pointer += dataBytes;
            }
            return ret;
        }

        public void Reset()
        {
            m_pointer = 0;
        }
    }
}
