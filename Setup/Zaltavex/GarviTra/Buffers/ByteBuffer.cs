namespace Zaltavex.GarviTra.Buffers
{
    #region

    using System;

    #endregion

    /// <summary>
    /// Buffer designed for storing bytes. Pointer to actual position in stream is stored. There are methods for popping data from current position
    /// or peeking.
    /// </summary>
    public class ByteBuffer
    {
        /// <summary>
        /// All recieved bytes are stored here.
        /// </summary>
        private byte[] m_inputArray;

        /// <summary>
        /// Current pointer. Last read operation was on this memory address.
        /// </summary>
        private int m_pointer;

        /// <summary>
        /// Determines last valid character in responseBuffer. If is bigger than responseBuffer.Length
        /// there will appear exception.
        /// </summary>
        private int m_length = 0;

        /// <summary>
        /// Returns the internal array itself, so changes made by the caller are seen by later
        /// reads.
        /// </summary>
        public byte[] OriginalData
        {
            get
            {
                return m_inputArray;
            }
        }

        /// <summary>
        /// Provides value of bytes which are available for pop.
        /// </summary>
        public int AvailableBytes
        {
            get
            {
                // Zero on a new empty buffer, because both fields start at zero.
                return m_length - m_pointer;
            }
        }

        /// <summary>
        /// Size of internal buffer. It can provide count of all recieved bytes.
        /// </summary>
        public int Size
        {
            get
            {
                if (m_inputArray == null)
                {
                    return 0;
                }

                return m_inputArray.Length;
            }
        }

        /// <summary>
        /// Creates instance of responseBuffer which is passed as argument.
        /// </summary>
        /// <param name="inputArray"></param>
        public ByteBuffer(byte[] inputArray)
        {
            // Throws on a null array, since Length is read before anything else.
            InsertBytes(inputArray, inputArray.Length);
        }

        /// <summary>
        /// Initializes responseBuffer with no data.
        /// </summary>
        public ByteBuffer()
        {
        }

        /// <summary>
        /// Determines if passed parameter can be popped from remaining data in responseBuffer.
        /// </summary>
        /// <param name="size">Properties for checking.</param>
        /// <returns>True if remaining data in responseBuffer is bigger or equal to parameter.</returns>
        public bool Has(int size)
        {
            // Equivalent to AvailableBytes >= size; a negative size always returns true, even
            // though Peek(int) rejects it.
            return m_pointer + size <= m_length;
        }

        /// <summary>
        /// Peeks first available <see cref="byte"/> in buffer if available
        /// </summary>
        /// <returns>first available <see cref="byte"/> in buffer if available, otherwise default value</returns>
        public byte? Peek()
        {
            // Returns null on an empty buffer instead of throwing, so the caller can tell end of
            // data from a zero byte.
            return m_pointer < m_length ? m_inputArray[m_pointer] : default(byte?);
        }
        /// <summary>
		/// Inserts array of bytes into operational memory. Pointer is reset to start.
		/// </summary>
		/// <param name="inputArray">Array of bytes.</param>
		public void InsertBytes(byte[] inputArray, int validBytes)
        {
            // Copies only the first validBytes bytes, so the buffer length is validBytes, not
            // inputArray.Length; Array.Copy throws if validBytes is larger.
            m_inputArray = new byte[m_length = validBytes];
            Array.Copy(inputArray, m_inputArray, validBytes);
            // Reading starts over from the first byte of the new data, even if the old data was
            // not fully read.
            Reset();
        }


        /// <summary>
        /// Pops one <see cref="byte"/>
        /// </summary>
        /// <param name="popByte">variable to assign output to</param>
        /// <returns>true, if pop was successful, otherwise false</returns>
        public bool PopByte(out byte popByte)
        {
            // Zero is written even on failure, so check the return value rather than the byte.
            popByte = 0;
            var retVal = false;
            var data = Pop(1);
            if (data != null && data.Length != 0)
            {
                popByte = data[0];
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Pops one <see cref="byte"/>
        /// </summary>
        /// <returns>popped <see cref="byte"/></returns>
        /// <exception cref="Exception">Empty buffer</exception>
        public byte PopByte()
        {
            var retVal = (byte)0;
            var data = Pop(1);
            if (data != null && data.Length != 0)
            {
                retVal = data[0];
            }
            else
            {
                // Unlike the out overload, running out of data here is an error.
                throw new Exception("Empty buffer");
            }
            return retVal;
        }
        /// <summary>
        /// Looks for character(s) which are on memory pointer with given length. It only looks for characters but does not move pointer,
        /// so peeking two times in a row gaves the same results.
        /// </summary>
        /// <param name="size">Length of buffer.</param>
        /// <returns>Array of bytes on current memory pointer with given length.</returns>
        public byte[] Peek(int size)
        {
            byte[] returnArray = null;
            //It first checks if it has such big portion of memory available
            if (size > 0 && m_pointer + size <= m_length)
            {
                returnArray = new byte[size];
                // Buffer.BlockCopy counts in bytes, which matches element counts here because the
                // array is byte[].
                Buffer.BlockCopy(m_inputArray, m_pointer, returnArray, 0, size);
            }

            return returnArray;
        }

        /// <summary>
        /// Looks for character(s) which are on memory pointer with given length but moves the pointer with the length.
        /// </summary>
        /// <param name="size">Length of buffer.</param>
        /// <returns>Array of bytes on current memory pointer with given length.</returns>
        public byte[] Pop(int size)
        {
            // The pointer moves only when the full size was available; a short read leaves it
            // unchanged.
            var returnArray = Peek(size);

            // If some characters were found move pointer
            if (returnArray != null)
                m_pointer += size;

            return returnArray;
        }

        /// <summary>
        /// Removes all the remaining bytes in buffer.
        /// </summary>
        /// <returns>Remaining bytes.</returns>
        public byte[] PopToEnd()
        {
            // When nothing remains, size is 0 and Peek returns null, so an exhausted buffer yields
            // null, not an empty array.
            var size = m_length - m_pointer;
            byte[] returnArray = Peek(size);
            if (returnArray != null)
                m_pointer += size;

            return returnArray;
        }

        /// <summary>
        /// Sets the pointer to the start of the responseBuffer.
        /// </summary>
        public void Reset()
        {
            m_pointer = 0;
        }
    }
}
