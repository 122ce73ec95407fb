/*
 * Writes log lines to the console.
 */
using System;

namespace ElneVik.Service
{
    /// <summary>
    /// Пишет журнал в консоль
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Debug(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Only errors go through composite formatting, to standard error; Debug messages print
        /// braces as given.
        /// </summary>
        public void Error(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
