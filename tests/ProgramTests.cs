/*
 * Builds save images in memory and writes each to a temporary file. It then runs the compiled
 * program on that file through the dotnet host and checks what the program prints to standard
 * output. Most assertions use EndsWith, so only the tail of the output is compared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace PrimeSaveFileManager.Tests
{
    /// <summary>
    /// Runs the built program on save files written to a temporary folder and reads what it prints.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Writes Value into Data as BitCount big-endian bits, starting BitStart bits into the array.
        /// </summary>
        internal static void WriteBits(byte[] Data, int BitStart, ulong Value, int BitCount = 64)
        {
            // Bit i of the field is bit BitCount-1-i of Value, so the most significant bit comes
            // first. Within a byte, offset 0 is 0x80. For example, bit 11 falls in byte 1 with
            // mask 0x80 >> 3 = 0x10.
            for (int i = 0; i < BitCount; i++)
            {
                int Bit = BitStart + i;
                if (((Value >> (BitCount - 1 - i)) & 1) == 1)
                {
                    // Bits are only ever ORed in and never cleared, so the target bits must be
                    // zero beforehand, as they are in arrays from NewSave.
                    Data[Bit / 8] |= (byte)(0x80 >> (Bit % 8));
                }
            }
        }

        private static void WriteTimer(byte[] Data, int Position, int BitPosition, double Seconds)
        {
            // The timer is stored as the raw IEEE 754 bit pattern of the double. It starts
            // Position bytes plus BitPosition bits into the array.
            WriteBits(Data, Position * 8 + BitPosition, (ulong)BitConverter.DoubleToInt64Bits(Seconds));
        }

        private static byte[] NewSave(string Id, int Size)
        {
            var Data = new byte[Size];
            // The ID goes at offset 0, and the rest of the image stays zero, which WriteBits
            // depends on.
            Encoding.ASCII.GetBytes(Id).CopyTo(Data, 0);
            return Data;
        }

        /// <summary>
        /// Starts the program as a user does, with standard input redirected, and returns its output.
        /// </summary>
        private static string Run(params string[] Args)
        {
            var Start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Runs the assembly that contains BitReader, which is the program under test.
            Start.ArgumentList.Add(typeof(BitReader).Assembly.Location);
            foreach (var Arg in Args)
            {
                Start.ArgumentList.Add(Arg);
            }
            using var Program = Process.Start(Start);
            string Output = Program.StandardOutput.ReadToEnd();
            // Standard error is read and thrown away, so only standard output reaches the
            // assertions.
            Program.StandardError.ReadToEnd();
            Program.WaitForExit();
            // Converting Windows line endings lets the expected strings use \n on every platform.
            return Output.Replace("\r\n", "\n");
        }

        private static string RunOn(byte[] Data, bool ReadOnly = false)
        {
            string Path = System.IO.Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(Path, Data);
                File.SetAttributes(Path, ReadOnly ? FileAttributes.ReadOnly : FileAttributes.Normal);
                return Run(Path);
            }
            finally
            {
                // The attribute is reset before the delete because a read-only file may refuse
                // deletion on Windows.
                File.SetAttributes(Path, FileAttributes.Normal);
                File.Delete(Path);
            }
        }

        [Fact]
        public void FirstGamePrintsEveryFixedSlot()
        {
            var Data = NewSave("GM8E01", 0x2000);
            // 3725.5 s is 1 h 2 min 5.5 s, which is printed as "1:02:05.500". The slot offsets are
            // 0x3AC bytes apart.
            WriteTimer(Data, 0x15C1, 2, 3725.5);
            WriteTimer(Data, 0x196D, 2, 59.25);
            WriteTimer(Data, 0x1D19, 2, 7200.125);

            // A save file only needs reading, so a read-only one is read too.
            Assert.EndsWith("File 1\nIn-Game Time: 1:02:05.500\nFile 2\nIn-Game Time: 0:00:59.250\n"
                + "File 3\nIn-Game Time: 2:00:00.125\n", RunOn(Data, true));
        }

        [Theory]
        [InlineData(7UL, 7UL, "File 1\nIn-Game Time: 0:00:10.000\nFile 3\nIn-Game Time: 0:00:30.000\n")]
        [InlineData(8UL, 7UL, "File 1\nIn-Game Time: 0:00:10.000\nFile 3\nIn-Game Time: 0:00:30.000\n")]
        [InlineData(7UL, 8UL, "File 1\nIn-Game Time: 1:00:00.000\nFile 2\nIn-Game Time: 2:00:00.000\n"
            + "File 3\nIn-Game Time: 3:00:00.000\n")]
        public void SecondGameReadsTheNewerCopyAndSkipsUnmarkedSlots(ulong FirstId, ulong SecondId, string Expected)
        {
            var Data = NewSave("G2ME01", 0x6000);
            // Each copy has a 32-bit counter 4 bytes in. The expected outputs show that the copy
            // with the larger counter is read, and that a tie (7, 7) reads the first copy.
            WriteBits(Data, (0x2040 + 4) * 8, FirstId, 32);
            WriteBits(Data, (0x4040 + 4) * 8, SecondId, 32);
            int[] SlotOffsets = { 0x157, 0xB8F, 0x15C7 };
            foreach (int Copy in new[] { 0x2040, 0x4040 })
            {
                for (int i = 0; i < 3; i++)
                {
                    int Slot = Copy + SlotOffsets[i];
                    // The first copy's second slot has no marker.
                    if (Copy == 0x4040 || i != 1)
                    {
                        Encoding.ASCII.GetBytes("GMST").CopyTo(Data, Slot);
                    }
                    // The timer begins 67 bits past Slot + 4, which is 8 bytes plus 3 bits. The
                    // first copy holds 10, 20 and 30 s, and the second holds 1, 2 and 3 h.
                    WriteTimer(Data, Slot + 4, 67, (Copy == 0x2040 ? 10.0 : 3600.0) * (i + 1));
                }
            }

            Assert.EndsWith(Expected, RunOn(Data));
        }

        [Fact]
        public void ErrorPathsSayWhatWentWrong()
        {
            // Equal, rather than EndsWith, checks that nothing else is printed when no path is
            // given.
            Assert.Equal("The given file could not be found.\n", Run());
            Assert.Equal("The given file could not be found.\n", Run(Path.Combine(Path.GetTempPath(), "no-such-save.gci")));
            Assert.EndsWith("The given file is not supported.\n", RunOn(NewSave("GAFE01", 0x2000)));

            var Data = NewSave("GM8E01", 0x2000);
            // A NaN timer is expected to produce the read-error message instead of a time.
            WriteTimer(Data, 0x15C1, 2, double.NaN);
            Assert.EndsWith("An error occured when trying to read the save file.\n", RunOn(Data));
        }
    }
}
