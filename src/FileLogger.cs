using System;
using System.IO;

namespace RP6FlashWriterC
{
    static class FileLogger
    {
        #region Fields
        /// <summary>
        /// Null while no log file could be created; Log does nothing then.
        /// </summary>
        static string logFile;
        #endregion

        #region Methods
        /// <summary>
        /// Creates the log file anew
        /// </summary>
        /// <param name="path">Path of the log file</param>
        /// <returns>If the file could be created</returns>
        public static bool Initialize(string path)
        {
            try
            {
                File.WriteAllText(path, string.Empty);
                logFile = path;
                return true;
            }
            catch (Exception)
            {
                logFile = null;
                return false;
            }
        }
        /// <summary>
        /// Appends one line to the log file, the time first
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Log(string message)
        {
            if (logFile != null)
            {
                File.AppendAllText(logFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
        #endregion
    }
}
