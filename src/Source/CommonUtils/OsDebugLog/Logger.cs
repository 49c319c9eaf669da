/*
 * A single process-wide logger, reached through Instance. Each entry gets a local timestamp and
 * its level and is written to the console. When LogFilePath is non-empty, the entry is also
 * appended to that file. An exception is logged as its ToString text, which includes the stack
 * trace.
 */
using System;
using System.IO;

namespace CommonUtils.OsDebugLog
{
    public class Logger : ILogger
    {
        private static readonly Logger s_instance = new Logger();

        public static Logger Instance
        {
            get
            {
                return s_instance;
            }
        }

        // Entries are appended to this file once it is set
        public string LogFilePath { get; set; }

        private Logger()
        {
        }

        public void Log(LogLevel level, string message)
        {
            string entry = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);

            Console.WriteLine(entry);

            // A null or empty path means console output only. The file is opened and closed again
            // for each entry.
            if (!String.IsNullOrEmpty(LogFilePath))
            {
                File.AppendAllText(LogFilePath, entry + Environment.NewLine);
            }
        }

        public void Log(LogLevel level, Exception exception)
        {
            Log(level, exception.ToString());
        }
    }
}
