/*
 * Checks that BitReader reads consecutive values starting from a bit offset that is not on a byte
 * boundary. Each read must pick up where the previous one stopped. SetPosition must accept a byte
 * index together with a bit offset, including offsets of 8 or more.
 */
using System;
using Xunit;

namespace PrimeSaveFileManager.Tests
{
    public class BitReaderTests
    {
        [Fact]
        public void ReadsInARowFromAnyBitOffset()
        {
            var Data = new byte[32];
            // The values are packed with no gaps: the char covers bits 3 to 10, so the int starts
            // at bit 3 + 8 = 11, and the double at 11 + 32 = 43.
            ProgramTests.WriteBits(Data, 3, 'G', 8);
            ProgramTests.WriteBits(Data, 11, 0x89ABCDEF, 32);
            ProgramTests.WriteBits(Data, 43, (ulong)BitConverter.DoubleToInt64Bits(-1234.5625));
            ProgramTests.WriteBits(Data, 8 * 20 + 13, 0x12345678, 32);
            var Reader = new BitReader(Data);

            Reader.SetPosition(0, 3);
            Assert.Equal('G', Reader.ReadChar());
            Assert.Equal(unchecked((int)0x89ABCDEF), Reader.ReadInt());
            Assert.Equal(-1234.5625, Reader.ReadDouble());
            // A bit offset above 7 skips whole bytes: 13 bits into byte 20 is 5 bits into byte 21.
            Reader.SetPosition(20, 13);
            Assert.Equal(0x12345678, Reader.ReadInt());
        }
    }
}
