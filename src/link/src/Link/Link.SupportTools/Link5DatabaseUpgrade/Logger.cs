/*
 * Implements ILogger by appending timestamped INFO or ERROR lines to the file given at
 * construction, through the shared LogWriter. Errors are also echoed to the console.
 */
using System;

namespace Link5DatabaseUpgrade
{
    public class Logger : ILogger
    {
        private string _logfile;

        public Logger(string filenamePath)
        {
            _logfile = filenamePath;
        }
        public void LogInfo(string message)
        {

            var line = $"[{DateTime.Now}] INFO: {message}";
            string[] write = { line };
            LogWriter.WriteLog(_logfile, write);


        }

        public void LogError(string message)
        {

            var line = $"[{DateTime.Now}] ERROR: {message}";
            string[] write = { line };
            LogWriter.WriteLog(_logfile, write);
            // Only the bare message goes to the console, without a timestamp or level.
            Console.WriteLine(message);


        }
    }
}
