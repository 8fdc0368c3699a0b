/*
 * Runs a command-line upload of a .hex file to an RP6 board over a serial port. Main starts the
 * log, loads saved settings from a config file next to the executable, then applies command-line
 * arguments on top of them, so arguments override the config. It then checks that the file and
 * port exist, opens the port and hands it to RP6FlashLib, which searches for the board and
 * uploads. The settings live in static fields that each step reads and writes in that order. Help,
 * the -save option and most errors end the process through ExitProgram after waiting for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArgumentsLibrary;
using RP6FlashLibrary;
using System.Linq;
using System.IO.Ports;
using System.Diagnostics;

namespace RP6FlashWriterC
{
    class Program
    {
        #region Fields
        /// <summary>
        /// Read relative to the current working directory, unlike the config and log files, which
        /// are built from AppPath.
        /// </summary>
        private const string helpFile = "help.txt";
        private const string ConfigFile = "rp6flashwriter.conf";
        private const string LogFile = "rp6flashwriter.log";
        /// <summary>
        /// Set only by -f; if it stays empty, CheckSettings fails the file check.
        /// </summary>
        static string fileName = string.Empty;
        /// <summary>
        /// Set by the config "port" key or -p; it must match an entry of SerialPort.GetPortNames
        /// exactly.
        /// </summary>
        static string comPort = string.Empty;
        /// <summary>
        /// Can be turned on by -slow but never turned off from the command line; only the config
        /// "slow" key can set it to false.
        /// </summary>
        static bool slowFlashing = false;
        /// <summary>
        /// At 0 the spinner is shown for each progress event; any other value suppresses it.
        /// </summary>
        static int debuglevel = 0;
        /// <summary>
        /// Opened in CheckSettings and stays open while RP6FlashLib uses it for the search and
        /// upload.
        /// </summary>
        static SerialPort Port;
        /// <summary>
        /// Must be set before LoadParameters and SaveParametersToConfig run, because both build the
        /// config path from it.
        /// </summary>
        static string AppPath;
        #endregion

        #region Methods

        /// <summary>
        /// Loading parameters, parsing Arguments, checking settings, Uploading, printing duration...
        /// </summary>
        /// <param name="args">Commandline-arguments</param>
        static void Main(string[] args)
        {
            // Started before the header and config loading, so the printed duration also covers
            // port opening and the board search.
            Stopwatch st = new Stopwatch();
            st.Start();
            // Stays 1 unless the upload succeeds, so calling scripts see a failed run.
            int exitCode = 1;

            WriteHeader();

            //Initialize Logger
            AppPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            // A failed log setup is reported but does not stop the run.
            if (!FileLogger.Initialize(AppPath + "\\" + LogFile))
            {
                Console.WriteLine("Creating Logfile failed!");
            }
            
            //Load parameters from config
            FileLogger.Log("Loading Parameters...");
            // Runs before ParseArguments so command-line values replace those read from the
            // config.
            LoadParameters();

            //Parse arguments
            FileLogger.Log("Parsing arguments...");
            ParseArguments(args);
            
            //Check all Parameters
            WriteSettings();
            FileLogger.Log("Checking settings...");
            // Only when this returns true is Port open and non-null, which RP6FlashLib.Initialize
            // relies on.
            if (CheckSettings())
            {
                FileLogger.Log("Settings checked!");
                FileLogger.Log("Initializing RP6FlashLib...");

                RP6FlashLib.Initialize(Port);
                // Handlers are attached before the search so its debug messages and progress
                // events reach the console.
                RP6FlashLib.DebugMessage += new Action<string>(RP6FlashLib_DebugMessage);
                RP6FlashLib.ProgressChanged += new Action<float>(RP6FlashLib_ProgressChanged);
                RP6FlashLib.ReportProgress = true;
                RP6FlashLib.DebugLevel = debuglevel;
                RP6FlashLib.SlowFlashing = slowFlashing;

                Console.WriteLine("Searching for RP6...");
                FileLogger.Log("Searching for RP6...");
                
                //Let's start the upload
                if (RP6FlashLib.SearchForRP6())
                {
                    Console.WriteLine("Board: " + RP6FlashLib.BoardType);
                    Console.WriteLine("Version: " + RP6FlashLib.Version);
                    FileLogger.Log("Startting upload...");
                    Console.WriteLine("Starting Upload...");
                    FileLogger.Log("");
                    try
                    {
                        // If this throws RP6Exception, the catch ends the process with code 1, so
                        // the success lines below run only after a completed upload.
                        RP6FlashLib.Upload(fileName);
                    }
                    catch (RP6Exception exc)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("ERROR: {0}", exc.ErrorMessage);
                        Console.WriteLine("Upload failed!");
                        Console.WriteLine("Do _NOT_ try to start the RP6, flash again!");
                        FileLogger.Log("ERROR: "+exc.ErrorMessage);
                        ExitProgram(1);
                    }
                    Console.WriteLine("Upload successful!");
                    FileLogger.Log("Upload successful");
                    exitCode = 0;
                    Console.WriteLine("Duration: {0}ms", st.ElapsedMilliseconds);
                }
                else
                {
                    // The port stays open and the exit code stays 1 here.
                    Console.WriteLine("ERROR: RP6 not found!");
                    FileLogger.Log("ERROR: RP6 not found!");
                }
                
            }
            Console.WriteLine("Press any key to continue...");
            Console.ReadLine();
            // Reached after a failed settings check, a failed search or a successful upload; only
            // the upload path has set exitCode to 0.
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Loading parameters from ConfigFile
        /// </summary>
        static void LoadParameters()
        {
            // A missing config file is not an error; the defaults in the fields stay in place.
            if (File.Exists(AppPath + "\\" + ConfigFile))
            {

                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(AppPath + "\\" + ConfigFile);
                    string s = sr.ReadToEnd();
                    // Lines written by SaveParametersToConfig end in \r\n; splitting on \n and
                    // then trimming removes the \r, so "port=COM3\r" becomes key "port" and value
                    // "COM3".
                    foreach (string line in s.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string cur = line.Trim();
                        String[] d = cur.Split('=');
                        // Unknown keys are ignored. A known key without '=' or with a bad value
                        // throws, and the catch below skips every remaining line, while values
                        // already set are kept.
                        switch (d[0].ToLower())
                        {
                            case "port":
                                comPort = d[1];
                                break;
                            case "debuglevel":
                                debuglevel = Int32.Parse(d[1]);
                                break;
                            case "slow":
                                // Boolean.Parse accepts "True" or "False" in any case, which
                                // matches what SaveParametersToConfig writes.
                                slowFlashing = Boolean.Parse(d[1]);
                                break;
                        }
                    }

                }
                catch (Exception exc)
                {
                    Console.WriteLine("Error while reading config-file! Skipping config loading...");
                    FileLogger.Log("Error while reading config-file: " + exc.Message);
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
            }
        }
        static void RP6FlashLib_ProgressChanged(float percent)
        {
            if (debuglevel == 0)
            {
                Progress();
            }
        }
        static void RP6FlashLib_DebugMessage(string message)
        {
            Console.WriteLine(message);
        }
        /// <summary>
        /// Parse Commandline parameters
        /// </summary>
        /// <param name="args">Commandline</param>
        static void ParseArguments(string[] args)
        {
            // Called without arguments, the program only shows help and exits with code 0, even
            // when a config file exists.
            if (args.Length > 0)
            {
                bool save = false;
                List<ArgumentsLibrary.CommandLineArguments.CommandLineParameter> cmds = ArgumentsLibrary.CommandLineArguments.ParseCommandLineArguments(args);
                foreach (ArgumentsLibrary.CommandLineArguments.CommandLineParameter curCmd in cmds)
                {
                    switch (curCmd.Argument)
                    {
                        case "-f":
                            fileName = curCmd.Parameter;
                            // The check is case-sensitive: "robot" becomes "robot.hex" and
                            // "robot.HEX" becomes "robot.hex"; other extensions are replaced.
                            if (Path.GetExtension(fileName) != ".hex")
                            {
                                fileName = Path.ChangeExtension(fileName, "hex");
                            }
                            break;
                        case "-p":
                            comPort = curCmd.Parameter;
                            break;
                        case "-debuglevel":
                            // On a non-numeric value TryParse sets debuglevel to 0, but
                            // ParameterError then ends the process with code 1.
                            if (!Int32.TryParse(curCmd.Parameter, out debuglevel))
                            {
                                ParameterError(curCmd.Argument, curCmd.Parameter);
                            }
                            break;
                        case "-help":
                            // ShowHelp always exits, so any arguments after -help are never
                            // processed.
                            ShowHelp();
                            break;
                        case "-slow":
                            slowFlashing = true;
                            break;
                        case "-save":
                            save = true;
                            break;
                        default:
                            // Any unknown argument ends the process with code 1 before later
                            // arguments are read.
                            ParameterError(curCmd.Argument, curCmd.Parameter);
                            break;
                    }
                }
                // Saving runs after the loop, so it stores the config values combined with every
                // override given in the same call, whatever the order of the arguments.
                if (save)
                {
                    FileLogger.Log("Saving parameters...");
                    Console.WriteLine("Saving Parameters...");
                    Console.WriteLine("COM-Port: {0}", comPort);
                    Console.WriteLine("Debuglevel: {0}", debuglevel);
                    Console.WriteLine("Slow flashing: {0}", slowFlashing);
                    SaveParametersToConfig();
                    // With -save the program exits with code 0 here and never reaches the upload.
                    ExitProgram();
                }
            }
            else
            {
                ShowHelp();
            }
        }
        /// <summary>
        /// Saving actual settings to ConfigFile
        /// </summary>
        static void SaveParametersToConfig()
        {
            try
            {
                // Writes the three keys that LoadParameters reads; the file name is not stored, so
                // -f has to be given on every upload.
                File.WriteAllText(AppPath + "\\" + ConfigFile, String.Format("port={0}\r\nslow={1}\r\ndebuglevel={2}", comPort, slowFlashing, debuglevel));
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error while saving settings!");
                FileLogger.Log("Error while saving settings: " + exc.Message);
                ExitProgram(1);
            }
        }
        /// <summary>
        /// Check Commandline Parameters
        /// </summary>
        /// <returns>If settings are okay</returns>
        static bool CheckSettings()
        {
            // Checked before the port is opened, so a missing file never opens the port.
            if(!File.Exists(fileName))
            {
                Console.WriteLine("ERROR: File not found: {0}",fileName);
                FileLogger.Log("ERROR: File not found: "+fileName);
                return false;
            }
            if (SerialPort.GetPortNames().Contains(comPort))
            {
                try
                {
                    // The port is fixed at 38400 baud, 8 data bits, no parity and one stop bit;
                    // only its name comes from the settings.
                    Port = new SerialPort(comPort, 38400, Parity.None, 8, StopBits.One);
                    Port.Open();
                    Console.WriteLine("Successfully opened Port.");
                    FileLogger.Log("Port open...");
                }
                catch(Exception exc)
                {
                    Console.WriteLine("Error while opening Port.\n\rMessage:\n"+exc.Message+"\n");
                    FileLogger.Log("Error while opening Port: "+exc.Message);
                    return false;
                }
            }
            else
            {
                Console.WriteLine("ERROR: Port not found: {0}",comPort);
                FileLogger.Log("ERROR: Port not found: "+comPort);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writing an error-message
        /// </summary>
        /// <param name="argument">Wrong argument</param>
        /// <param name="param">Wrong parameter</param>
        static void ParameterError(string argument, string param)
        {
            Console.WriteLine("ERROR: Parameter corrupt: {0} {1}", argument, param);
            FileLogger.Log(String.Format("ERROR: Parameter corrupt: {0} {1}", argument, param));
            // Passes 1 so a bad argument ends the process with a failure code.
            ShowHelp(1);
        }
        /// <summary>
        /// Open and show help-file
        /// </summary>
        /// <param name="exitCode">Exit code of the process</param>
        static void ShowHelp(int exitCode = 0)
        {
            Console.WriteLine("Opening Help...");
            if (File.Exists(helpFile))
            {
                // The reader is not closed before the process exits.
                String[] help = new StreamReader(helpFile).ReadToEnd().Split('\n');
                foreach (String line in help)
                {
                    Console.WriteLine(line);
                }
            }
            else
            {
                Console.WriteLine("No help-file found...");
            }
            // Every path through this method ends the process.
            ExitProgram(exitCode);
        }
        /// <summary>
        /// Writing current settings to console
        /// </summary>
        static void WriteSettings()
        {

            Console.WriteLine("Settings:");
            // Prints the version of the assembly that called WriteSettings, which is this
            // program's own assembly.
            Console.WriteLine("Program-Version: {0}", System.Reflection.Assembly.GetCallingAssembly().GetName().Version);
            Console.WriteLine("File: {0}", fileName);
            Console.WriteLine("COM-Port: {0}", comPort);
            Console.WriteLine("Debuglevel: {0}", debuglevel);
            Console.WriteLine("Slow flashing: {0}", slowFlashing);
            Console.WriteLine();
        }
        /// <summary>
        /// Writes a header to the console (Program-title)
        /// </summary>
        static void WriteHeader()
        {
            Console.WriteLine("///////////////////////////////////");
            Console.WriteLine("//  RP6 FlashWriter for Windows  //");
            Console.WriteLine("///////////////////////////////////");
        }

        /// <summary>
        /// Counts progress events; only its value modulo 4 is used to choose the spinner character.
        /// </summary>
        private static int counter;
        /// <summary>
        /// Shows a little progress-indicator when debuglevel = 0
        /// </summary>
        static void Progress()
        {
            counter++;
            Console.Write("[");
            // The first call, with counter 1, draws "-", then "\", "|" and "/", and the cycle then
            // repeats.
            switch (counter % 4)
            {
                case 0:
                    Console.Write("/");
                    break;
                case 1:
                    Console.Write("-");
                    break;
                case 2:
                    Console.Write(@"\");
                    break;
                case 3:
                    Console.Write("|");
                    break;
            }
            Console.Write("]");
            // Moves the cursor back over the three characters just written, so the next call draws
            // over them in place.
            Console.SetCursorPosition(Console.CursorLeft - 3, Console.CursorTop);
            
        }
        /// <summary>
        /// Wait for Keypress and exit
        /// </summary>
        /// <param name="exitCode">Exit code of the process</param>
        static void ExitProgram(int exitCode = 0)
        {
            Console.WriteLine("Press any key to continue...");
            // Blocks until a key is pressed, so help and error text stay visible when the console
            // window closes on exit.
            Console.ReadKey();
            Environment.Exit(exitCode);
        }
        #endregion
    }
}
