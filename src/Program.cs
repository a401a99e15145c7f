/*
 * Takes a save file path as the first argument, reads a six-character identifier at offset zero
 * and hands one shared BitReader to the parser for that format. Each parser builds SaveFile
 * entries from a slot number and byte offset, seeks to a bit-level position inside each, reads a
 * 64-bit double of play time in seconds and prints the slots. Any exception during reading becomes
 * a single error message, and the reader is disposed in every case.
 */
using System;
using System.IO;

namespace PrimeSaveFileManager
{
    class Program
    {
        static void Main(string[] args)
        {
            if(args.Length == 0 || !File.Exists(args[0]))
            {
                Console.WriteLine("The given file could not be found.");
                return;
            }


            // The empty constructor leaves the stream null, so the finally block can call Dispose
            // even when opening the file throws.
            var reader = new BitReader();
            try
            {
                reader = new BitReader(args[0]);
                // Reads six bytes from the start of the file, each turned into one char.
                string id = reader.ReadString(6);
            

                if (id.Equals("GM8E01"))
                {
                    //Metroid Prime NTSC-U (Also Metroid Prime Trilogy, But standalone save files)
                    ReadPrime(reader);
                    


                }
                else if (id.Equals("G2ME01"))
                {
                    //Metroid Prime 2 Echoes NTSC-U
                    ReadEchoes(reader);

                }
                else
                {
                    Console.WriteLine("The given file is not supported.");
                }
                
            }
            catch
            {
                Console.WriteLine("An error occured when trying to read the save file.");
            }
            finally
            {
                reader.Dispose();
            }
            Console.ReadKey(true);
        }


        private static void ReadPrime(BitReader Reader)
        {

            var SaveFiles = new SaveFile[3];
            SaveFiles[0] = new SaveFile(1, 0x15C1);
            SaveFiles[1] = new SaveFile(2, 0x196D);
            SaveFiles[2] = new SaveFile(3, 0x1D19);

            foreach(var Save in SaveFiles)
            {
                if(Save != null)
                {
                    // The double starts 2 bits into the slot byte, so ReadBits fetches 9 bytes:
                    // (64 + 2) / 8 + 1. It then drops the first 2 bits and keeps the next 64.
                    Reader.SetPosition(Save.Position, 2);
                    Save.Timer = Reader.ReadDouble();
                }
               
            }

            Console.WriteLine("Game: Metroid Prime");
            foreach (var Save in SaveFiles)
            {
                if(Save != null)
                {
                    Save.WriteToConsole();
                }
            }
      

        }

        private static void ReadEchoes(BitReader Reader)
        {
            int Save1 = 0x2040;
            int Save2 = 0x4040;

            // Two copies of the save data are kept; the ID word 4 bytes into each is compared to
            // choose the newer copy, the one with the higher ID.
            Reader.SetPosition(Save1 + 0x4, 0);
            int SaveID1 = Reader.ReadInt();

            Reader.SetPosition(Save2 + 0x04, 0);
            int SaveID2 = Reader.ReadInt();

            int Offset;
            if(SaveID1 >= SaveID2)
            {
                // The first copy is used when it is newer or both IDs match; otherwise the second
                // one is read.
                Offset = Save1;
            }
            else
            {
                Offset = Save2;
            }

            int[] SaveOffsets = { 0x157, 0xB8F, 0x15C7 };
            var SaveFiles = new SaveFile[3];
            for (int i = 0; i < 3; i++)
            {

                int SaveFileOffset = Offset + SaveOffsets[i];
                Reader.SetPosition(SaveFileOffset, 0);
                // A slot is kept only when these four bytes spell GMST; otherwise it stays null
                // and the loops below skip it.
                if(Reader.ReadString(4).Equals("GMST"))
                {
                    SaveFiles[i] = new SaveFile(i + 1, SaveFileOffset);
                }
                else
                { SaveFiles[i] = null; }
            }

            foreach (var Save in SaveFiles)
            {
                if (Save != null)
                {
                    // The bit position of 67 is stored as given and not wrapped. ReadBits reads 17
                    // bytes from Position + 4 and discards 67 bits, so the double begins at byte
                    // Position + 12, bit 3.
                    Reader.SetPosition(Save.Position + 0x04, 67);
                    Save.Timer = Reader.ReadDouble();
                }

            }
            Console.WriteLine("Game: Metroid Prime 2");
            foreach (var Save in SaveFiles)
            {
                if (Save != null)
                {
                    Save.WriteToConsole();
                }
            }
        }


        private class SaveFile
        {
            public int FileNo;
            public int Position;
            public double Timer;

            public SaveFile(int FileNo, int Position)
            {
                this.FileNo = FileNo;
                this.Position = Position;
            }

            public void WriteToConsole()
            {

                
                Console.WriteLine("File {0}", FileNo);
                // The timer is taken as seconds; for example, 3725.5 prints as 1:02:05.500.
                Console.WriteLine("In-Game Time: {0}", TimeSpan.FromSeconds(Timer).ToString(@"h\:mm\:ss\.fff"));

            }
        }
    }
}
