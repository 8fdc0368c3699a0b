/*
 * Runs the built RP6FlashWriterC.exe under mono as a separate process and checks its console
 * output, exit code, log and config files, and, for uploads, the flash image written by a stub
 * board script. Serial ports are Linux device paths: rp6board.py from the stubs folder is linked
 * at /dev/ttyUSB90 through LinkedPort, which waits for the link and removes it on Dispose. HexFile
 * and Record build Intel HEX files with valid checksums, so each test knows which bytes should
 * land in flash. One test calls the argument parser directly rather than running the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ArgumentsLibrary;
using Xunit;

// The runs share the config and log files next to the runtime.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RP6FlashWriterC.Tests
{
    public class ProgramTests
    {
        static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the output folder. It holds the board script and the library that
        /// Run preloads.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(OutDir, "../../../../stubs"));
        // Under Mono the program's AppPath is the runtime's folder, as it is for this process.
        static readonly string AppPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        // Exit code of the last Run
        static int exitCode;

        /// <summary>
        /// Runs the program as a user does, in its output folder with stdin closed
        /// </summary>
        static string Run(params string[] args)
        {
            // Arguments are joined with spaces, so a single string such as '-debuglevel abc'
            // reaches the program as two arguments, and an empty string as none.
            ProcessStartInfo info = new ProcessStartInfo("mono", "RP6FlashWriterC.exe " + string.Join(" ", args));
            info.WorkingDirectory = OutDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Stubs, "modemlines.so");
            using (Process p = Process.Start(info))
            {
                // Closing input at once means any read of stdin by the program sees end of input
                // instead of waiting.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child while the test waits for it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitCode = p.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// A python3 process that links a pseudo terminal at port; stopped and unlinked on Dispose
        /// </summary>
        sealed class LinkedPort : IDisposable
        {
            readonly Process process;
            readonly string port;

            public LinkedPort(string port, string arguments)
            {
                this.port = port;
                process = Process.Start("python3", arguments);
                // Waits up to 100 x 50 ms = 5 s for the script to create the link, and returns
                // without error either way.
                for (int i = 0; i < 100 && !File.Exists(port); i++)
                {
                    Thread.Sleep(50);
                }
            }

            public void Dispose()
            {
                // Sends SIGTERM to the python process and waits for it to end before deleting the
                // link, so the next test can create the link again.
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                process.WaitForExit();
                File.Delete(port);
            }
        }

        static LinkedPort Board(string image)
        {
            // The board script gets the port path and an image file, which
            // FlashWritesTheFileIntoTheBoard reads back as the flash contents from address 0.
            return new LinkedPort("/dev/ttyUSB90", Path.Combine(Stubs, "rp6board.py") + " /dev/ttyUSB90 " + image);
        }

        static string HexFile(string name, params string[] records)
        {
            string path = Path.Combine(Path.GetTempPath(), name + ".hex");
            // Appends the end-of-file record ':00000001FF', so every generated file ends with one.
            File.WriteAllLines(path, records.Concat(new[] { ":00000001FF" }));
            return path;
        }

        static string Record(int address, params byte[] data)
        {
            // A data record is the count, the address high byte, the address low byte, type 0,
            // then the data.
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 }.Concat(data).ToArray();
            // Two's complement of the byte sum, so the record sums to 0 modulo 256. Record(0, 1)
            // gives 01 00 00 00 01 with checksum FE, i.e. ':0100000001FE'.
            byte checksum = (byte)-bytes.Sum(b => b);
            return ":" + BitConverter.ToString(bytes.Concat(new[] { checksum }).ToArray()).Replace("-", "");
        }

        /// <summary>
        /// help.txt in the output folder is checked line by line against the output, both for
        /// '-help' and for no arguments.
        /// </summary>
        [Theory]
        [InlineData("-help")]
        [InlineData("")]
        public void HelpIsPrintedFromHelpFile(string args)
        {
            string output = Run(args);
            foreach (string line in File.ReadAllLines(Path.Combine(OutDir, "help.txt")))
            {
                Assert.Contains(line, output);
            }
        }

        [Fact]
        public void SavedSettingsAreLoadedAndSwitchesOverrideThem()
        {
            try
            {
                // The first run saves the port, slow flashing and debug level 2. The second gives
                // only a file and a debug level, so the port and slow flashing come from the saved
                // config while level 1 replaces the saved 2.
                Assert.Contains("Saving Parameters...", Run("-p", "/dev/ttyUSB91", "-slow", "-debuglevel", "2", "-save"));
                string output = Run("-f", "missing", "-debuglevel", "1");
                Assert.Contains("COM-Port: /dev/ttyUSB91", output);
                Assert.Contains("Slow flashing: True", output);
                Assert.Contains("Debuglevel: 1", output);
            }
            finally
            {
                // The config lies in AppPath and would carry into later runs, so it is removed
                // even when an assertion fails.
                File.Delete(Path.Combine(AppPath, "rp6flashwriter.conf"));
            }
        }

        [Theory]
        [InlineData("-x", "ERROR: Parameter corrupt: -x ")]
        [InlineData("-debuglevel abc", "ERROR: Parameter corrupt: -debuglevel abc")]
        public void CorruptParameterIsReported(string args, string error)
        {
            string output = Run(args);
            Assert.Contains(error, output);
            Assert.Contains("Opening Help...", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void MissingFileIsReportedAndLogged()
        {
            // Only 'nothere' is given, but the expected message names nothere.hex.
            Assert.Contains("ERROR: File not found: nothere.hex", Run("-f", "nothere", "-debuglevel", "1"));
            Assert.Equal(1, exitCode);
            // The log is read from AppPath, next to the runtime, not from the output folder.
            string log = File.ReadAllText(Path.Combine(AppPath, "rp6flashwriter.log"));
            Assert.Contains("Checking settings...", log);
            Assert.Contains("ERROR: File not found: nothere.hex", log);
        }

        [Fact]
        public void PortErrorsAreReported()
        {
            string file = HexFile("ports", Record(0, 1));
            Assert.Contains("ERROR: Port not found: /dev/ttyUSB92", Run("-f", file, "-p", "/dev/ttyUSB92", "-debuglevel", "1"));
            // A link to /dev/null makes the path exist without being a serial port, so the
            // expected error is an open error rather than 'Port not found'.
            Process.Start("ln", "-sf /dev/null /dev/ttyUSB93").WaitForExit();
            try
            {
                Assert.Contains("Error while opening Port.", Run("-f", file, "-p", "/dev/ttyUSB93", "-debuglevel", "1"));
            }
            finally
            {
                File.Delete("/dev/ttyUSB93");
            }
        }

        [Fact]
        public void ParserPairsSwitchesWithTheirValues()
        {
            var cmds = CommandLineArguments.ParseCommandLineArguments(new[] { "-f", "prog", "-slow", "-p", "COM1", "stray" });
            // '-slow' gets no value because '-p' follows it, and 'stray' stands alone because '-p'
            // took 'COM1'.
            Assert.Equal(new[] { "-f:prog", "-slow:", "-p:COM1", "stray:" }, cmds.Select(c => c.Argument + ":" + c.Parameter));
        }

        [Theory]
        [InlineData("prog.hex", "")]
        [InlineData("prog", "-slow")]
        public void FlashWritesTheFileIntoTheBoard(string name, string slow)
        {
            byte[] first = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            byte[] second = Enumerable.Range(0x40, 16).Select(i => (byte)i).ToArray();
            // The second record covers 0x78..0x87, so it crosses from page 0x0000 into page
            // 0x0080.
            string file = HexFile("prog", Record(0x0000, first), Record(0x0078, second));
            string image = Path.GetTempFileName();
            string output;
            using (Board(image))
            {
                // The 'prog' case leaves off the extension and flashes slowly. Both cases name the
                // same prog.hex.
                output = Run("-f", Path.Combine(Path.GetDirectoryName(file), name), "-p", "/dev/ttyUSB90", "-debuglevel", "1", slow);
            }
            Assert.Contains("Board: RP6 Base", output);
            Assert.Contains("Version: 1.0", output);
            Assert.Contains("Upload successful!", output);
            Assert.Equal(0, exitCode);
            byte[] flash = File.ReadAllBytes(image);
            Assert.Equal(first, flash.Take(16));
            Assert.Equal(second, flash.Skip(0x78).Take(16));
            // Bytes between and after the two records must be 0xFF, the fill that ReadHexFile
            // gives to uncovered page bytes.
            Assert.All(flash.Skip(16).Take(0x78 - 16).Concat(flash.Skip(0x88)), b => Assert.Equal(0xFF, b));
        }

        [Theory]
        [InlineData(0x0000, true, "ERROR: Checksum error in line 1")]
        [InlineData(0x7000, false, "ERROR: RP6 refused page 0x7000")]
        public void UploadFaultsAreReported(int address, bool badChecksum, string error)
        {
            string record = Record(address, 1);
            // Replacing the last two digits with '00' breaks the checksum (the right one is FE),
            // so the file fails before anything is sent.
            string file = HexFile("fault", badChecksum ? record.Substring(0, record.Length - 2) + "00" : record);
            string output;
            using (Board(Path.GetTempFileName()))
            {
                output = Run("-f", file, "-p", "/dev/ttyUSB90", "-debuglevel", "1");
            }
            Assert.Contains(error, output);
            Assert.Contains("Upload failed!", output);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void SilentPortGivesRP6NotFound()
        {
            // A pseudo terminal is linked at /dev/ttyUSB94 but never answers, so all three 'I'
            // requests time out.
            string script = "\"import os,time; m,s=os.openpty(); os.symlink(os.ttyname(s),'/dev/ttyUSB94'); time.sleep(60)\"";
            string output;
            using (new LinkedPort("/dev/ttyUSB94", "-c " + script))
            {
                output = Run("-f", HexFile("silent", Record(0, 1)), "-p", "/dev/ttyUSB94", "-debuglevel", "1");
            }
            Assert.Contains("ERROR: RP6 not found!", output);
            Assert.Equal(1, exitCode);
        }
    }
}
