/*
 * Implements ILogger by writing each info or error message to the console, prefixed with the local
 * time and its level.
 */
using System;

namespace Link5DatabaseUpgrade
{
    public class DebugLogger : ILogger
    {
        public void LogInfo(string message)
        {

            Console.WriteLine($"[{DateTime.Now}] INFO: {message}");

        }

        public void LogError(string message)
        {

            Console.WriteLine($"[{DateTime.Now}] ERROR: {message}");

        }
    }
}
