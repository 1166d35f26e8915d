/*
 * Writes each message as one line on standard error, starting with the local time in milliseconds
 * and the level. The exception overload appends the exception's text to the message and always
 * logs it at ERROR level.
 */
using System;

namespace ZALRELIN
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        Notify,
        ERROR,
        Error = ERROR,
    }

    /// <summary>
    /// Writes one line per message to standard error.
    /// </summary>
    public static class Loger
    {
        public static void WriteLine(string message, LogLevel level)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
        }

        public static void WriteLine(string message, Exception ex)
        {
            WriteLine(message + ex, LogLevel.ERROR);
        }
    }
}
