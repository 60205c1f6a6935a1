using System;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Writes each log line to the console, prefixed with its UTC time when asked to.
    /// </summary>
    public class ConsoleLog : ILogTarget
    {
        private readonly bool _printTime;

        public ConsoleLog(bool printTime)
        {
            _printTime = printTime;
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            Console.WriteLine(_printTime ? $"{time:yyyy-MM-dd HH:mm:ss.fff} {output}" : output);
        }
    }
}
