/*
 * Uploads an Intel HEX program into an RP6 board's flash through its bootloader over a serial
 * port. Initialize stores the port that every other call uses, so it must come first. SearchForRP6
 * sends 'I' and fills BoardType and Version. Upload parses the whole HEX file into 128-byte pages
 * before sending any of them, writes each page as a checksummed 'W' frame and ends with 'Q'.
 * Faults of the file or the board are thrown as RP6Exception, and Debug and ProgressChanged report
 * to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace RP6FlashLibrary
{
    public static class RP6FlashLib
    {
        #region Fields
        /// <summary>
        /// Bytes per flash page. Page keys in ReadHexFile are multiples of it, and each 'W' frame
        /// carries exactly this many data bytes.
        /// </summary>
        private const int PageSize = 128;
        private static SerialPort port;
        public static event Action<string> DebugMessage;
        /// <summary>
        /// Percent of the pages sent, after each page while ReportProgress is set
        /// </summary>
        public static event Action<float> ProgressChanged;
        /// <summary>
        /// Upload raises ProgressChanged only while this is true, even if a handler is attached.
        /// </summary>
        public static bool ReportProgress = false;
        /// <summary>
        /// Step messages (level 1) pass when this is at least 1, and raw board answers (level 2)
        /// pass when it is at least 2. At 0 nothing is raised.
        /// </summary>
        public static int DebugLevel = 0;
        /// <summary>
        /// When true, WritePage sends each frame in 16-byte chunks with 10 ms pauses instead of in
        /// one write.
        /// </summary>
        public static bool SlowFlashing = false;
        public static string BoardType = string.Empty;
        public static string Version = string.Empty;
        #endregion

        #region Methods
        /// <summary>
        /// Keeps the open port the board is connected to
        /// </summary>
        /// <param name="serialPort">Open serial port</param>
        public static void Initialize(SerialPort serialPort)
        {
            port = serialPort;
        }
        /// <summary>
        /// Asks the bootloader for board type and version, three tries
        /// </summary>
        /// <returns>If an RP6 answered</returns>
        public static bool SearchForRP6()
        {
            // Half a second per try, so a silent port gives up after about 1.5 s over the three
            // tries.
            port.ReadTimeout = 500;
            for (int i = 0; i < 3; i++)
            {
                Debug(1, "Asking for RP6...");
                // Drops bytes left from earlier so that a stale line is not taken as the answer to
                // this 'I'.
                port.DiscardInBuffer();
                port.Write("I");
                try
                {
                    string answer = port.ReadLine().Trim();
                    Debug(2, "RP6 answered: " + answer);
                    string[] fields = answer.Split(';');
                    // Only an answer of the form 'RP6;board;version' with exactly three fields is
                    // accepted. Anything else falls through to the next try, as a timeout does.
                    if (fields.Length == 3 && fields[0] == "RP6")
                    {
                        BoardType = fields[1];
                        Version = fields[2];
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                    Debug(2, "No answer");
                }
            }
            return false;
        }
        /// <summary>
        /// Writes the pages of a HEX file into the flash and leaves the bootloader
        /// </summary>
        /// <param name="fileName">Intel HEX file</param>
        public static void Upload(string fileName)
        {
            Debug(1, "Reading " + fileName + "...");
            // The whole file is parsed before the first page goes out, so a corrupt or mismatched
            // record throws without touching the flash.
            SortedDictionary<int, byte[]> pages = ReadHexFile(fileName);
            int sent = 0;
            // SortedDictionary yields the pages in rising address order.
            foreach (KeyValuePair<int, byte[]> page in pages)
            {
                Debug(1, String.Format("Writing page 0x{0:X4}...", page.Key));
                WritePage(page.Key, page.Value);
                sent++;
                if (ReportProgress && ProgressChanged != null)
                {
                    // Percent of pages done. With two pages, the first gives 50 and the second
                    // 100.
                    ProgressChanged(100f * sent / pages.Count);
                }
            }
            Debug(1, "Leaving bootloader...");
            // The answer to 'Q' is read only so that a missing reply throws. Its value is not
            // checked.
            port.Write("Q");
            ReadAnswer();
        }
        /// <summary>
        /// Lays the data records of a HEX file into pages, unfilled bytes 0xFF
        /// </summary>
        /// <param name="fileName">Intel HEX file</param>
        /// <returns>Pages that hold data, by byte address</returns>
        static SortedDictionary<int, byte[]> ReadHexFile(string fileName)
        {
            SortedDictionary<int, byte[]> pages = new SortedDictionary<int, byte[]>();
            string[] lines = File.ReadAllLines(fileName);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // There are two hex digits per byte after the colon, so ':00000001FF' (11 chars)
                // gives 5 bytes.
                byte[] record = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < record.Length; i++)
                {
                    if (!byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, null, out record[i]))
                    {
                        record = null;
                        break;
                    }
                }
                // A record holds the count, two address bytes, the type, count data bytes and a
                // checksum, hence count + 5. A valid line has odd length because the colon
                // precedes an even number of digits.
                if (line[0] != ':' || line.Length % 2 == 0 || record == null || record.Length < 5 || record.Length != record[0] + 5)
                {
                    throw new RP6Exception(String.Format("Corrupt HEX record in line {0}", n + 1));
                }
                // The checksum byte makes all record bytes sum to 0 modulo 256. For example, 01 00
                // 00 00 01 needs FE.
                int sum = 0;
                foreach (byte b in record)
                {
                    sum += b;
                }
                if ((sum & 0xFF) != 0)
                {
                    throw new RP6Exception(String.Format("Checksum error in line {0}", n + 1));
                }
                // Type 1 ends the file, and lines after it are not read. Types other than 0 and 1
                // are skipped.
                if (record[3] == 0x01)
                {
                    break;
                }
                if (record[3] == 0x00)
                {
                    // 16-bit big-endian load address of the record's data.
                    int address = record[1] << 8 | record[2];
                    for (int i = 0; i < record[0]; i++)
                    {
                        // Each byte is placed on its own, so a record may span two pages. For
                        // example, 16 bytes at 0x0078 put 0x78..0x7F into page 0x0000 and
                        // 0x80..0x87 into page 0x0080 at offsets 0..7.
                        int pageAddress = (address + i) / PageSize * PageSize;
                        byte[] page;
                        if (!pages.TryGetValue(pageAddress, out page))
                        {
                            // New pages are filled with 0xFF, so bytes that no record covers are
                            // sent as 0xFF.
                            page = new byte[PageSize];
                            for (int j = 0; j < PageSize; j++)
                            {
                                page[j] = 0xFF;
                            }
                            pages[pageAddress] = page;
                        }
                        page[address + i - pageAddress] = record[4 + i];
                    }
                }
            }
            return pages;
        }
        /// <summary>
        /// Sends one page and waits for the board to accept it
        /// </summary>
        /// <param name="address">Byte address of the page</param>
        /// <param name="data">128 data bytes</param>
        static void WritePage(int address, byte[] data)
        {
            // The frame is 'W', the address high byte, the address low byte, 128 data bytes and a
            // checksum: 132 bytes in all.
            byte[] frame = new byte[PageSize + 4];
            frame[0] = (byte)'W';
            frame[1] = (byte)(address >> 8);
            frame[2] = (byte)address;
            Array.Copy(data, 0, frame, 3, PageSize);
            int sum = 0;
            // Sums the address and data bytes, leaving out the 'W' and the checksum slot. Only the
            // low 8 bits are sent.
            for (int i = 1; i < frame.Length - 1; i++)
            {
                sum += frame[i];
            }
            frame[frame.Length - 1] = (byte)sum;
            if (SlowFlashing)
            {
                // The 132 bytes go out as eight 16-byte chunks and a final chunk of 4 bytes.
                for (int i = 0; i < frame.Length; i += 16)
                {
                    port.Write(frame, i, Math.Min(16, frame.Length - i));
                    Thread.Sleep(10);
                }
            }
            else
            {
                port.Write(frame, 0, frame.Length);
            }
            // Any answer byte other than '+' counts as a refusal. A missing answer throws from
            // ReadAnswer instead.
            if (ReadAnswer() != '+')
            {
                throw new RP6Exception(String.Format("RP6 refused page 0x{0:X4}", address));
            }
        }
        /// <summary>
        /// Waits up to a second for the board's one-byte answer
        /// </summary>
        /// <returns>The answer</returns>
        static int ReadAnswer()
        {
            // This timeout stays set on the port after the call returns.
            port.ReadTimeout = 1000;
            try
            {
                int answer = port.ReadByte();
                Debug(2, "RP6 answered: " + (char)answer);
                return answer;
            }
            catch (TimeoutException)
            {
                throw new RP6Exception("No answer from RP6");
            }
        }
        /// <summary>
        /// Raises DebugMessage when DebugLevel is at least level
        /// </summary>
        static void Debug(int level, string message)
        {
            if (DebugLevel >= level && DebugMessage != null)
            {
                DebugMessage(message);
            }
        }
        #endregion
    }
}
