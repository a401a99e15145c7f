using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace PrimeSaveFileManager
{
    /// <summary>
    /// Utility for reading raw data from a file or byte array.
    /// </summary>
    class BitReader
    {
        #region Fields
        /// <summary>
        /// Stream is owned by this reader and released by Dispose.
        /// </summary>
        private Stream Reader;
        /// <summary>
        /// Byte offset of the next read; BitPosition counts bits into that byte, most significant
        /// bit first.
        /// </summary>
        private int Position;
        private int BitPosition;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves Reader null, which Dispose accepts, so a caller can hold a placeholder before
        /// opening a file.
        /// </summary>
        public BitReader()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitReader" /> class.
        /// </summary>
        /// <param name="Path">The file to read.</param>
        public BitReader(string Path)
        {
            Reader = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            SetPosition(0, 0);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitReader" /> class.
        /// </summary>
        /// <param name="Data">The data to read.</param>
        public BitReader(byte[] Data)
        {
            Reader = new MemoryStream(Data);
            SetPosition(0, 0);
        }

     
        #endregion

        #region Methods

        /// <summary>
        /// Sets the reader's position.
        /// </summary>
        /// <param name="Position">The Position.</param>
        /// <param name="BitPosition">The Bit-Level Position.</param>
        public void SetPosition(int Position, int BitPosition)
        {
            this.Position = Position;
            this.BitPosition = BitPosition;

        }

        /// <summary>
        /// Increases position of reader by x amount.
        /// </summary>
        /// <param name="Position">The Position.</param>
        /// <param name="BitPosition">The Bit Position.</param>
        public void IncreasePosition(int Position, int BitPosition)
        {
            // Carries whole bytes out of the bit offset. For example, a bit offset of 2 plus 64
            // bits moves Position on by 8 and leaves BitPosition at 2.
            this.Position += Position + ((this.BitPosition + BitPosition) / 8);
            this.BitPosition = (this.BitPosition + BitPosition) % 8;

        }

        /// <summary>
        /// Reads bits from the reader and returns them as an array of bytes.
        /// </summary>
        /// <param name="BitCount">The bit count.</param>
        /// <returns>Array of bytes.</returns>
        private byte[] ReadBits(int BitCount)
        {

            //Read Data
            Reader.Position = Position;
            // Reads every byte the bit range touches, not just BitCount / 8 of them.
            byte[] Data = new byte[ByteCount(BitCount)];
            Reader.Read(Data, 0, Data.Length);
      

            //Convert it to bits, store it in a list.
            var Bits = new List<bool>(Data.Length * 8);
            foreach (var b in Data)
            {
                // BitArray lists a byte's bits least significant first, so each byte is reversed
                // to put the stream in most-significant-first order.
                var ByteBits = new BitArray(new[] { b });
                bool[] BitValues = new bool[ByteBits.Length];
                ByteBits.CopyTo(BitValues, 0);
                Bits.AddRange(BitValues.Reverse());
            }


            //Remove used bits from previous reads.
            Bits.RemoveRange(0, BitPosition);
            // Drops the bits after the requested range so exactly BitCount remain.
            Bits.RemoveRange(BitCount, Bits.Count - BitCount);
            // Reverses the whole run so the last bit read becomes bit 0. BitArray.CopyTo then
            // packs it into little-endian bytes. Bytes 0x12 0x34 read as 16 bits come back as 0x34
            // 0x12, which BitConverter turns into 0x1234.
            Bits.Reverse();
            //Convert bits to bytes
            var Result = new BitArray(Bits.ToArray());
            // A count that is not a multiple of 8 is padded to whole bytes, with the high bits of
            // the last byte left zero.
            byte[] ResultBytes = new byte[RoundUp(BitCount, 8) / 8];
            Result.CopyTo(ResultBytes, 0);

            //Update Position
            IncreasePosition(0, BitCount);
            return ResultBytes;

        }

        /// <summary>
        /// Bytes spanned by BitCount bits starting at the current bit offset. For example, 64 bits
        /// at offset 2 need 9 bytes and at offset 0 need 8.
        /// </summary>
        private int ByteCount(int BitCount)
        {
            int Count = ((BitCount + BitPosition) / 8) + 1;
            if ((BitCount + BitPosition) % 8 == 0)
            { Count--; }
            return Count;
        }


        /// <summary>
        /// Rounds a number upto a multiple of another.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="roundTo">To.</param>
        /// <returns></returns>
        private int RoundUp(int value, int roundTo)
        {
            int remainder = value % roundTo;
            if (remainder != 0)
            {
                value += (roundTo - remainder);
            }
            return value;
        }


        /// <summary>
        /// Reads a 32 bit integer.
        /// </summary>
        /// <returns>The 32 bit integer that has been read.</returns>
        public int ReadInt()
        {
            // The bits are read big-endian and turned into little-endian bytes by ReadBits, so
            // BitConverter reads the value in stream order.
            return BitConverter.ToInt32(ReadBits(32), 0);
        }

        /// <summary>
        /// Reads a double.
        /// </summary>
        /// <returns>The double that has been read.</returns>
        public double ReadDouble()
        {
            return BitConverter.ToDouble(ReadBits(64), 0);
        }

       
        /// <summary>
        /// Reads a string. (NULL Terminated)
        /// </summary>
        /// <returns>The string that has been read.</returns>
        public string ReadString()
        {
            //Read a string until null terminator (index 0) is hit.
            char nullTerminator = Convert.ToChar(0);
            StringBuilder ReadString = new StringBuilder();
            // If the stream ends before a zero byte, ReadBits leaves its buffer zero-filled, so
            // ReadChar returns a null character and the loop stops.
            while(true)
            {
                char nextChar = ReadChar();
                if(nextChar.Equals(nullTerminator))
                {
                    break;
                }
                ReadString.Append(nextChar);
            }

            return ReadString.ToString();

        }
        /// <summary>
        /// Reads a string. (No Null Terminator)
        /// </summary>
        /// <returns>The string that has been read.</returns>
        public string ReadString(int Length)
        {
           
            StringBuilder ReadString = new StringBuilder();
            for(int i = 0; i < Length; i++)
            { ReadString.Append(ReadChar()); }

            return ReadString.ToString();

        }
        
        /// <summary>
        /// Reads a character.
        /// </summary>
        /// <returns>The character that has been read.</returns>
        public char ReadChar()
        {
            byte[] Data = ReadBits(8);
            // Each byte becomes one char with the same code (0-255), without any text encoding.
            return Convert.ToChar(Data[0]);
            
        }

      
    /// <summary>
    /// Disposes this instance.
    /// </summary>
    public void Dispose()
        {
            if (Reader != null)
            {
                Reader.Dispose();
            }

        }

        #endregion
    }
}
