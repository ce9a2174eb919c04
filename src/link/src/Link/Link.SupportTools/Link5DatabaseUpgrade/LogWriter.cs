/*
 * Appends lines to a text file under one process-wide lock, so concurrent loggers do not
 * interleave their writes. Any I/O failure is reported to the console and otherwise ignored.
 */
using System;
using System.IO;

namespace Link5DatabaseUpgrade
{
    public static class LogWriter
    {
        /// <summary>
        /// The lock object is static, so it serializes writes across all callers in the process,
        /// whatever path each one writes to.
        /// </summary>
        private static Object locker = new Object();
        public static void WriteLog(string logPath, string[] line )
        {
            try
            {
                lock(locker)
                {
                    File.AppendAllLines(logPath, line);
                }

            }
            catch ( Exception ex)
            {
                // The exception is swallowed, so a logging failure never stops the caller.
                Console.WriteLine("Couldn't write to the log file. Exception: " + ex.Message);
                
            }
            
        }
    }
}
