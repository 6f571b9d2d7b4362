using System;
using System.Text;
using System.IO;

namespace JalvaRia.Net.Data
{
    /// <summary>
    /// File read/write helper class.
    /// </summary>
    public class BytesReader
    {
        #region Member variables

        /// <summary>
        /// Bytes from 0 to m_Written are valid data; m_Position marks the next unread byte, so 0
        /// &lt;= m_Position &lt;= m_Written &lt;= m_Buffer.Length.
        /// </summary>
        private byte[] m_Buffer;
        private int m_Position;
        private int m_Written;
        /// <summary>
        /// Growth step for reallocation; it doubles after each bulk append, up to m_MaxAllocSize.
        /// </summary>
        private int m_MinAllocSize = 256;
        private int m_MaxAllocSize = 20480;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new <see cref="BytesReader"/> instance.
        /// </summary>
        /// <param name="initCapability"></param>
		public BytesReader(int initCapability)
		{
            // Starts empty (m_Written is 0); initCapability only sizes the first buffer and must
            // not be negative.
            m_Buffer = new byte[initCapability];
        }

		/// <summary>
		/// Creates a new <see cref="BytesReader"/> instance.
		/// </summary>
		/// <param name="input"></param>
		public BytesReader(byte[] input)
		{
            // The caller's array is used as is, not copied, so later writes through either side
            // are seen by both. A null input gives an empty reader.
            m_Buffer = (input == null ? new byte[0] : input);
            m_Written = m_Buffer.Length;
            m_Position = 0;
        }

        /// <summary>
        /// C'tor.
        /// </summary>
        /// <param name="input"></param>
        public BytesReader(string input)
            : this(Encoding.UTF8.GetBytes(input))
        {
        }

        /// <summary>
        /// Creates a new <see cref="BytesReader"/> instance.
        /// </summary>
        public BytesReader()
            : this(string.Empty)
        {
        }

        #endregion

        #region Properties Implementation

        /// <summary>
        /// Gets unreaded data stream length.
        /// </summary>
        public int Length
        {
            // Unread byte count. Example: 10 bytes written with position 4 gives 6.
            get { return m_Written - m_Position; }
        }

        /// <summary>
        /// Gets buffer size.
        /// </summary>
        public int BufferLength
        {
            get { return m_Buffer.Length; }
        }

        /// <summary>
        /// Gets internal buffer.
        /// </summary>
        public byte[] InternalBuffer
        {
            // Returns the live array, which may be longer than the data; only the range from
            // Position up to Position + Length is meaningful.
            get { return m_Buffer; }
        }

        /// <summary>
        /// Gets or sets current position of data reader.
        /// </summary>
        public int Position
        {
            get { return m_Position; }

            // Goes through Seek, so a value below 0 or past the written end throws
            // IndexOutOfRangeException.
            set { Seek(value, SeekOrigin.Begin); }
        }

        #endregion
        #region Methods Implementation

        /// <summary>
        /// Gets written data to array.
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            // Only returns the unread part from Position onward, not everything written.
            return this.PeekToEnd();
        }

        /// <summary>
        /// Peeks data from current position to end.
        /// </summary>
        /// <returns></returns>
        public byte[] PeekToEnd()
        {
            // Always a fresh array, so callers may change it without affecting this reader; empty
            // when nothing is left to read.
            byte[] retVal = new byte[this.Length];

            if (this.Length > 0)
                Buffer.BlockCopy(m_Buffer, m_Position, retVal, 0, this.Length);

            return retVal;
        }

        /// <summary>
        /// Peeks data from current position to end. This method mark processed.
        /// </summary>
        /// <returns></returns>
        public byte[] ReadToEnd()
        {
            byte[] retVal = this.PeekToEnd();

            // Mark processed done
            this.Seek(0, SeekOrigin.End);

            return retVal;
        }

        /// <summary>
        /// Peeks specified number of data from current position. Data will not be marked processed.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns>Returns number of bytes actually copied to buffer.</returns>
        public int Peek(byte[] buffer, int offset, int count)
        {
            // Copies at most the unread byte count, so a count that is too large is cut short
            // instead of overrunning.
            int read = this.Length < count ? this.Length : count;
            if (read > 0)
                Buffer.BlockCopy(m_Buffer, m_Position, buffer, offset, read);

            return read;
        }
        
        /// <summary>
        /// Appends the specified string to the current block of data.
        /// </summary>
        /// <param name="input"></param>
        public void Append(string input)
        {
            Append(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// Appends the specified buffer to the current block of data.
        /// </summary>
        /// <param name="input"></param>
        public void Append(byte[] input)
        {
            // A null array throws here because input.Length is read.
            this.Append(input, 0, input.Length);
        }

        #endregion

        /// <summary>
        /// Gets or sets minimum block size when buffer reallocation needed.
        /// Specified value must be between 256 and 40960.
        /// </summary>
        public int MinAllocSize
        {
            get { return m_MinAllocSize; }

            set
            {
                // Values outside 256..40960 are not rejected; they silently reset the step to 256.
                if (value >= 256 && value <= 40960)
                    m_MinAllocSize = value;
                else
                    m_MinAllocSize = 256;
            }
        }

        #region private int CalculateAvailableSize()

        private int CalculateAvailableSize()
        {
            return m_Buffer.Length - m_Written;
        }

        #endregion

        #region private int CalculateHigherSize(int size)

        /// <summary>
        /// Grows by at least m_MinAllocSize. Example: written 300, min 256, request 10 gives a new
        /// size of 556; a request of 1000 gives 1300.
        /// </summary>
        private int CalculateHigherSize(int size)
        {
            if (size <= m_MinAllocSize)
                return m_Written + m_MinAllocSize;
            else
                return m_Written + size;
        }

        #endregion

        #region private void IncreaseAllocationSize()

        /// <summary>
        /// Doubles the growth step so repeated appends reallocate less often. Example: 256 becomes
        /// 512, then 1024; once doubling would reach 20480, it is pinned at 20480.
        /// </summary>
        private void IncreaseAllocationSize()
        {
            // Limit maximum block size to 20 KB, so we are staying away from large object heap.
            if (m_MinAllocSize * 2 < m_MaxAllocSize)
                m_MinAllocSize *= 2;
            else
                m_MinAllocSize = m_MaxAllocSize;
        }

        #endregion

        #region public void Reserve(int size)

        /// <summary>
        /// Reserves specified size.
        /// </summary>
        /// <param name="size"></param>
        public void Reserve(int size)
        {
            // Returns only when strictly more than size bytes are free; equal free space still
            // reallocates.
            if (this.CalculateAvailableSize() > size)
                return;

            byte[] newBuffer = new byte[this.CalculateHigherSize(size)];
            Buffer.BlockCopy(m_Buffer, 0, newBuffer, 0, m_Written);
            m_Buffer = newBuffer;
        }

        #endregion

        #region public void Append(byte input)

        /// <summary>
        /// Appends the specified byte to the current block of data.
        /// </summary>
        /// <param name="input"></param>
        public void Append(byte input)
        {
            // Keeps at least one spare byte after the write, so the buffer is grown even when
            // exactly one byte is free.
            while (this.CalculateAvailableSize() <= 1)
            {
                byte[] newBuffer = new byte[this.CalculateHigherSize(1)];
                Buffer.BlockCopy(m_Buffer, 0, newBuffer, 0, m_Written);
                m_Buffer = newBuffer;
            }

            // Appending does not move Position, so appended bytes become readable right away.
            m_Buffer[m_Written] = input;
            m_Written++;
        }

        #endregion

        #region public void Append(byte[] input,int offset,int count)

        /// <summary>
        /// Appends the specified buffer to the current block of data.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Append(byte[] input, int offset, int count)
        {
            // This runs at most once because the body returns. The new buffer is written in place
            // with old data plus input, so the copy below is skipped.
            while (this.CalculateAvailableSize() <= count)
            {
                byte[] newBuffer = new byte[this.CalculateHigherSize(count)];
                Buffer.BlockCopy(m_Buffer, 0, newBuffer, 0, m_Written);
                Buffer.BlockCopy(input, offset, newBuffer, m_Written, count);
                m_Buffer = newBuffer;

                m_Written += count;

                // Only bulk appends that reallocate double the growth step; single-byte appends
                // never change it.
                this.IncreaseAllocationSize();
                return;
            }

            // Append new data
            Buffer.BlockCopy(input, offset, m_Buffer, m_Written, count);

            // Set new position
            m_Written += count;
        }

        #endregion

        /// <summary>
        /// Removes byte(s) from the end of the buffer.
        /// Example : TrimEnd(WSP);
        /// </summary>
        /// <param name="trimer"></param>
        public void TrimEnd(byte[] trimer)
        {
            // Never trims below Position, so bytes already read are left alone even if they match.
            while (m_Written > m_Position)
            {
                if (ArrayUtils.Contains(trimer, m_Buffer[m_Written - 1]))
                    m_Written--;
                else
                    break;
            }
        }

        /// <summary>
        /// Removes byte(s) from the beginning of the buffer.
        /// Example : TrimStart(WSP);
        /// </summary>
        /// <param name="trimer"></param>
        public void TrimStart(byte[] trimer)
        {
            // Moves Position past matching bytes; the skipped bytes stay in the buffer but no
            // longer count as unread.
            while (m_Position < m_Written)
            {
                if (ArrayUtils.Contains(trimer, m_Buffer[m_Position]))
                    m_Position++;
                else
                    break;
            }
        }

        #region public int Read(byte[] buffer,int offset,int count)

        /// <summary>
        /// Reads specified number of bytes from current position. This methos mark read data processed.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
		public int Read(byte[] buffer, int offset, int count)
		{
            // Peek caps read at Length, so the Seek below cannot go past the written end.
            int read = this.Peek(buffer, offset, count);
            // Set read processed
            this.Seek(read, SeekOrigin.Current);
            
            return read;
        }

        #endregion

        #region public byte this[int index]

        public byte this[int index]
		{
            // The index counts from the start of the buffer, as Position does; there is no check
            // against m_Written.
            get { return m_Buffer[index]; }

            set { m_Buffer[index] = value; }
        }
        #endregion

        #region public int Seek(int offset,SeekOrigin origin)

        /// <summary>
		/// Sets current position.
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="origin"></param>
		/// <returns>Returns stream current position.</returns>
        /// <exception cref="IndexOutOfRangeException">Is raised when <b>offset</b> is out of range of array.</exception>
		public int Seek(int offset,SeekOrigin origin)
		{
			switch(origin)
			{
				case SeekOrigin.Begin:
                    // Every origin checks that the result stays within 0..m_Written; m_Written
                    // itself is allowed, and it means end of data.
                    int pos = offset;
					if(pos < 0 || pos > m_Written)
						throw new IndexOutOfRangeException();
					
					m_Position = pos;
					break;

				case SeekOrigin.Current:
                    int pos2 = m_Position + offset;
                    if (pos2 < 0 || pos2 > m_Written)
						throw new IndexOutOfRangeException();

					m_Position = pos2;
					break;

				case SeekOrigin.End:
                    // With End, a positive offset moves backwards from the end. Example: written
                    // 10, offset 3 gives position 7.
                    int pos3 = m_Written - offset;
                    if (pos3 < 0 || pos3 > m_Written)
						throw new IndexOutOfRangeException();
					
					m_Position = pos3;
					break;
			}
            
            return m_Position;	
		}
		#endregion

        #region public byte Value

		/// <summary>
		/// Gets byte at current position.
		/// </summary>
        public byte Value
		{
			get
			{
                // Returns 0 at the end instead of throwing, so a real 0 byte and the end of data
                // look the same here; check Eof to tell them apart.
                if (m_Position >= m_Written)
					return 0;

				return this.m_Buffer[m_Position];
			}
		}

        #endregion
        
        #region public bool Eof

		/// <summary>
		/// Gets if we have reached end of file.
		/// </summary>
        public bool Eof
		{
            get { return m_Position >= m_Written; }
		}

		#endregion

        #region public BytesReader Copy()

        /// <summary>
        /// Copies this instance to a new instance.
        /// </summary>
        /// <returns></returns>
        public BytesReader Copy()
        {
            // The copy shares the same byte array and only has its own position and end. Writing
            // bytes through one is seen by the other, but appends that reallocate split them.
            BytesReader copy = new BytesReader(m_Buffer);
            // Seek is done before m_Written is set, which is safe only because the constructor
            // sets m_Written to the full array length, and that is at least m_Position.
            copy.Seek(m_Position, SeekOrigin.Begin);
            copy.m_Written = m_Written;

            return copy;
        }

        #endregion

        #region public BytesReader Copy(int count)

        /// <summary>
        /// Copies specified number of bytes form the current stream position.
        /// </summary>
        /// <param name="count">Number of bytes to copy.</param>
        /// <returns></returns>
        public BytesReader Copy(int count)
        {
            BytesReader reader = this.Copy();

            // Count specified, set value
            if (m_Position + count < m_Written)
                reader.m_Written = m_Position + count;

            return reader;
        }


        #endregion

        #region public BytesReader IndexOf(char v)

        /// <summary>
        /// Finds t first occurance of value.
        /// </summary>
        /// <param name="v"></param>
        /// <returns>Returns start of found value, or null if value doesn't exist.</returns>
        public BytesReader IndexOf(char v)
        {
            // Convert.ToByte throws OverflowException for chars above 255.
            return this.IndexOf(Convert.ToByte(v));
        }

        #endregion

        #region public BytesReader LastIndexOf(char v)

        /// <summary>
        /// Finds specified byte value.
        /// LastIndexOf differs from Contains that it returns corresponding BytesBuffer from that ocacurance.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public BytesReader LastIndexOf(char v)
        {
            return this.LastIndexOf(Convert.ToByte(v));
        }

        #endregion

        #region public BytesReader LastIndexOf(byte v)

        /// <summary>
        ///  Finds specified byte value.
        ///  LastIndexOf differs from Index that it returns corresponding BytesBuffer from that ocacurance.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public BytesReader LastIndexOf(byte v)
        {
            BytesReader retVal = null;
            // The search stops at Position, so bytes already read are never matched.
            for (int i = m_Written - 1; i >= m_Position; i--)
            {
                if (m_Buffer[i] == v)
                {
                    retVal = this.Copy();
                    // The result is a shared-buffer copy positioned on the found byte; this
                    // reader's own position does not change.
                    retVal.Seek(i, SeekOrigin.Begin);
                    break;
                }
            }

            return retVal;
        }

        #endregion

        #region public BytesReader IndexOf(byte v)

		/// <summary>
		/// Finds first occurance of value.
		/// </summary>
		/// <param name="v"></param>
		/// <returns>Returns start of found value, or null if value doesn't exist.</returns>
        public BytesReader IndexOf(byte v)
		{
            BytesReader retVal = null;
            // The result starts at the match, so result - this gives the distance in bytes. Null
            // means no match in the unread part.
            for (int i = m_Position; i < m_Written; i++)
            {
                if (m_Buffer[i] == v)
                {
                    retVal = this.Copy();
                    retVal.Seek(i, SeekOrigin.Begin);
                    break;
                }
            }

			return retVal;
		}
		#endregion
		
        #region public static implicit operator ???(???)

        public static implicit operator BytesReader(byte[] buffer)
		{
			return new BytesReader(buffer);
		}

        public static implicit operator BytesReader(string buffer)
        {
            return new BytesReader(Encoding.UTF8.GetBytes(buffer));
        }

        #endregion


        #region public static BytesReader operator ++(BytesReader reader)

        /// <summary>
        /// These operators change the operand itself and return the same instance; they do not make
        /// a copy.
        /// </summary>
        public static BytesReader operator ++(BytesReader reader)
        {
            reader.Seek(1, SeekOrigin.Current);

            return reader;
        }

        #endregion

        #region public static BytesReader operator +(int offset)

        public static BytesReader operator +(BytesReader reader, int offset)
        {
            reader.Seek(offset, SeekOrigin.Current);

            return reader;
        }

        #endregion

        #region public static BytesReader operator --(BytesReader reader)

        public static BytesReader operator --(BytesReader reader)
        {
            reader.Seek(-1, SeekOrigin.Current);

            return reader;
        }

        #endregion

        #region public static int operator -(BytesBuffer p1,BytesBuffer p2)

        /// <summary>
        /// Only meaningful for readers over the same buffer, such as results of Copy or IndexOf.
        /// </summary>
        public static int operator -(BytesReader p1, BytesReader p2)
        {
            return p1.m_Position - p2.m_Position;
        }

        #endregion
        

        #region public string ToString()

        /// <summary>
        /// Overrides object.ToString, so string formatting through object gives the text too.
        /// </summary>
        public override string ToString()
        {
            return this.ToString(Encoding.UTF8);
        }

        #endregion

        #region public string ToString(int count)

        public string ToString(int count)
        {
            return this.ToString(Encoding.UTF8,count);
        }
		#endregion

        #region public string ToString(Encoding encoding)

        public string ToString(Encoding encoding)
        {
            // Decodes only the unread part, from Position to the written end.
            return encoding.GetString(m_Buffer, m_Position, this.Length);
        }
		#endregion

        #region public string ToString(Encoding encoding,int count)

        public string ToString(Encoding encoding,int count)
        {
            // A count past the end is cut to Length; a negative count throws from GetString.
            return encoding.GetString(m_Buffer, m_Position, count > this.Length ? this.Length : count);
        }

        #endregion
    }
}
