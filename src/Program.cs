/*
 * Reads a cartridge image whole into memory and checks its four signature bytes. It also checks
 * that the file length matches the bank counts in the 16-byte iNES header. It then writes the
 * header and every program and graphics bank to its own .bin file. Each failed check prints a
 * message and ends the process with its own negative exit code, so later steps can rely on a
 * well-formed buffer.
 */
using System;
using System.IO;
using System.Linq;

namespace NESSplitter
{
    public class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("NES Splitter v1.0");
            Console.WriteLine("-----------------");
            Console.WriteLine("Coded by: Alex Doe");

            //Check if a parameter is missing, if yes show an error message
            if (args.Length < 2)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("NESSplitter.exe <filename.nes> <outputPath>");
                // Exit code -1 marks missing arguments; the other failures use -2 to -5, so a
                // calling script can tell them apart.
                Environment.Exit(-1);
            }

            //Save parameters 
            string inFile = args[0];
            string baseFilename = Path.GetFileNameWithoutExtension(inFile);
            string outPath = args[1];

            //Check if file exists, if not display error message
            if (!File.Exists(inFile))
            {
                Console.WriteLine("File \"" + inFile + "\" not found.");
                Environment.Exit(-2);
            }

            //Check if desired output path exists, if not display error message
            if (!Path.Exists(outPath))
            {
                Console.WriteLine("Path \"" + outPath + "\" not found.");
                Environment.Exit(-3);
            }

            Console.Write("Splitting \"" + inFile + "\": ");

            // The whole file is held in one array, and every later check and bank copy indexes
            // into it.
            byte[] buffer = File.ReadAllBytes(inFile);

            //Check header to see if the file is a valid NES file (beginning with 'NES'-EOF)
            if (buffer.Length < 6 || buffer[0] != 0x4E || buffer[1] != 0x45 || buffer[2] != 0x53 || buffer[3] != 0x1A)
            {
                Console.WriteLine("*** Error: Not a valid NES file");
                Environment.Exit(-5);
            }

            //The bytes 0x04 and 0x05 in the iNES header (offset 4 and 5) defines how many 16k PRG-banks and
            //how many 8k CHR-banks a file has:
            //
            //0x04 0x01   : 
            //    1 - 16k PRG-bank
            //0x05 0x00   :
            //    0 - No CHR-banks (commonly uses CHR RAM)
            //
            //Example: Super Mario Bros. (E).nes
            //0x04 0x0002 :                                                             PRG-banks: 2
            //0x05 0x0001 :                                                             CHR-banks: 1
            //Total the .nes file is 40.976 bytes (0x10 (iNES Header) + 16384 * 2 (2 PRG-banks) + 8192 (1 CHR-bank))

            byte numPRGBanks = buffer[0x04];
            byte numCHRBanks = buffer[0x05];

            //Calculate the filesize based on the bank information of the iNES header 
            long fileSize = new FileInfo(inFile).Length;
            // Worked example: 8 program banks and 0 graphics banks give 16 + 8 * 16384 = 131088
            // bytes.
            int expectedFileSize = 0x10 + numPRGBanks * 0x4000 + numCHRBanks * 0x2000;

            //If filesize based on the bank information is not matching the actual filesize something is off, and
            //that indicated a rom file containing multiple games, but the file is badly ripped from a cartridge with 
            //the bank data from the first game (ex. an unlicensed/legit compilation cartridge)
            if (fileSize != expectedFileSize)
            {
                // Because the length must match exactly, every bank offset used by the copy loops
                // below stays inside the buffer.
                Console.WriteLine($"*** Error: Bad filelength, got {fileSize} bytes but expected {expectedFileSize}");
                Environment.Exit(-4);
            }

            Console.Write($"PRG-banks: {numPRGBanks} , CHR-banks: {numCHRBanks}" + Environment.NewLine);

            // This variable is reused for each bank file name below. File.WriteAllBytes replaces
            // any file of the same name already in the output folder.
            string fileName = baseFilename + "_HDR" + ".bin";

            //Save the new 16 byte iNES header bytes to its own file
            File.WriteAllBytes(Path.Combine(outPath, fileName), buffer.Take(16).ToArray());

            // Program banks start right after the 16-byte header. The single bank buffer is
            // reused, and each copy fills all 16384 bytes, so no data from the previous bank is
            // left in a written file.
            int PRGoffset = 0x10;
            //Create a buffer to store the current PRG-Bank
            byte[] PRGBankBuffer = new byte[0x4000];

            Console.WriteLine("Saving PRGROM...");
            //Perform the actual file splitting
            for (int i = 0; i < numPRGBanks; i++)
            {
                // Bank i starts at 16 + i * 16384; bank 2, for example, starts at 0x8010.
                int fileChunkOffset = PRGoffset + i * 0x4000;
                // X2 gives two uppercase hex digits, so bank 10 is written as _PRG0A.bin. The
                // header byte caps the count at 255 (FF), which still fits in two digits.
                fileName = baseFilename + "_PRG" + i.ToString("X2") + ".bin";
                string fullFileName = Path.Combine(outPath, fileName);

                //Copy current bank to the bank buffer
                Array.Copy(buffer, fileChunkOffset, PRGBankBuffer, 0, 0x4000);

                //Save bankfile
                File.WriteAllBytes(fullFileName, PRGBankBuffer);
            }

            // With zero graphics banks no CHR files are written, only the header and program bank
            // files.
            if (numCHRBanks > 0)
            {
                Console.WriteLine("Saving CHRROM...");
                //Calculate the CHRROM starting offset (0x0010 + (0x4000 * #PRGBanks))
                int CHRoffset = PRGoffset + numPRGBanks * 0x4000;
                byte[] CHRBankBuffer = new byte[0x2000];

                for (int i = 0; i < numCHRBanks; i++)
                {
                    // With 2 program banks, graphics bank 1 starts at 0x8010 + 0x2000 = 0xA010.
                    int fileChunkOffset = CHRoffset + i * 0x2000;
                    fileName = baseFilename + "_CHR" + i.ToString("X2") + ".bin";
                    string fullFileName = Path.Combine(outPath, fileName);

                    //Copy current bank to the bank buffer
                    Array.Copy(buffer, fileChunkOffset, CHRBankBuffer, 0, 0x2000);

                    //Save bankfile
                    File.WriteAllBytes(fullFileName, CHRBankBuffer);
                }
            }
            Console.WriteLine("Done!");
            // Exit code 0 marks success, next to the negative codes used for failures.
            Environment.Exit(0);
        }
    }
}
