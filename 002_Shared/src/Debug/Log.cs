using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;


namespace Shared.Debug
{
    /// <summary>
    /// Set the logger class to use to print your logs. The default one is <c>ConsoleLog</c>.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Subscribers are invoked synchronously from the Level setter, after the Is*Enabled flags
        /// have been recomputed, so a handler sees the new flags.
        /// </summary>
        public delegate void LogLevelChanged(LogLevel logLevel);
        public static LogLevelChanged OnLogLevelChanged;

        /// <summary>
        /// Logger's instance class to print the logs with
        /// </summary>
        public static Interfaces.ILogTarget Logger { get; set; }

        /// <summary>
        /// Levels compare numerically: a message is emitted when its level is greater than or equal
        /// to this threshold.
        /// </summary>
        private static LogLevel _threshold = LogLevel.Debug;

        static Log()
        {
            Logger = new ConsoleLog(true);
        }
        
        private static readonly Dictionary<string, string> SourceFileDictionary = new Dictionary<string, string>();

        /// <summary>
        /// The log level threshold. Logs below this level will not be printed.
        /// </summary>
        public static LogLevel Level
        {
            get => _threshold;
            set
            {
                _threshold = value;
                // These flags are only recomputed in the setter, so until Level is first assigned
                // all three stay false even though the default threshold is Debug.
                IsDebugEnabled = WillLogLevel(LogLevel.Debug);
                IsTraceEnabled = WillLogLevel(LogLevel.Trace);
                IsDumpEnabled = WillLogLevel(LogLevel.Dump);
                NotifyOnLogLevelChanged(value);
            }
        }

        private static bool WillLogLevel(LogLevel level)
        {
            return level >= _threshold;
        }

        public static bool IsDumpEnabled { get; private set; }

        public static bool IsTraceEnabled { get; private set; }

        public static bool IsDebugEnabled { get; private set; }

        /// <summary>
        /// A cheap case-insensitive IndexOf check runs first so the regex only runs on strings that
        /// contain a JSON "password" key.
        /// </summary>
        private static string MaskPassword(string outputString)
        {
            if (string.IsNullOrEmpty(outputString) || outputString.IndexOf("\"password\":", StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                return outputString;
            }

            // Matches a JSON string value including escaped quotes, so "password":"a\"b" is
            // replaced whole rather than cut at the escaped quote.
            return new Regex("\"password\":\\s*\"[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*\"", RegexOptions.IgnoreCase | RegexOptions.Compiled)
                .Replace(outputString, "\"password\":\"******\"");
        }

        private static void OutputLog(LogLevel level, string message,
            string sourceFile, string memberName, int lineNumber)
        {
            if (!WillLogLevel(level))
            {
                return;
            }

            string outputString;

            // Caller file, member and line are only included when the threshold is Debug or lower;
            // above that only the level and message are printed.
            if (_threshold > LogLevel.Debug)
            {
                outputString = $"{level} : {message}";
            }
            else
            {
                // SourceFileDictionary is never added to, only updated for keys already present,
                // so the file name is recomputed on every call.
                var sourceFileName = SourceFileDictionary.ContainsKey(sourceFile) ? SourceFileDictionary[sourceFile] : null;
                
                if (sourceFileName == null)
                {
                    // TrimEnd drops a trailing separator so GetFileNameWithoutExtension gets a
                    // file name rather than an empty string.
                    sourceFileName = Path.GetFileNameWithoutExtension(Path.GetFullPath(sourceFile).TrimEnd(Path.DirectorySeparatorChar));
                    if (SourceFileDictionary.ContainsKey(sourceFile))
                    {
                        SourceFileDictionary[sourceFile] = sourceFileName;
                    }
                }

                outputString = $"{level} : [{sourceFileName} - {memberName}:{lineNumber}] {message}";
            }

            InternalLog(level, outputString);
        }

        public static void Trace(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Trace, message, sourceFile, memberName, lineNumber);
        }

        public static void Dump(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Dump, message, sourceFile, memberName, lineNumber);
        }

        public static void Debug(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Debug, message, sourceFile, memberName, lineNumber);
        }

        public static void Info(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Info, message, sourceFile, memberName, lineNumber);
        }

        public static void Warn(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Warn, message, sourceFile, memberName, lineNumber);
        }

        public static void Error(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Error, message, sourceFile, memberName, lineNumber);
        }

        public static void Fatal(string message,
            [CallerFilePath] string sourceFile = "",
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            OutputLog(LogLevel.Fatal, message, sourceFile, memberName, lineNumber);
        }

        /// <summary>
        /// Raw output bypasses the level filter and caller formatting, but it is still
        /// password-masked in InternalLog.
        /// </summary>
        public static void Raw(string output)
        {
            // Logged at the current threshold, so it is always accepted by the level check of any
            // target that compares against it.
            InternalLog(_threshold, output);
        }

        private static void InternalLog(LogLevel level, string outputString)
        {
            // Timestamps are UTC, taken when the message is written, not when it was produced.
            Logger.Log(DateTime.UtcNow, level, MaskPassword(outputString));
        }

        private static void NotifyOnLogLevelChanged(LogLevel logLevel)
        {
            OnLogLevelChanged?.Invoke(logLevel);
        }
    }
}
