using System;
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using Shared.Debug;

namespace WindowsShared.CommandLine
{
    /// <summary>
    /// Options every verb of the Windows client accepts.
    /// </summary>
    public class WindowsOptions
    {
        [Option('l', "loglevel", Required = false, Default = "Info",
            HelpText = "Log level: Dump, Trace, Debug, Info, Warn, Error or Fatal")]
        public string Level { get; set; }

        /// <summary>
        /// An unknown level name gives Info.
        /// </summary>
        public LogLevel GetParsedLogLevel()
        {
            return Enum.TryParse(Level, true, out LogLevel level) && Enum.IsDefined(typeof(LogLevel), level) ? level : LogLevel.Info;
        }

        protected static IEnumerable<Example> CreateExamples<T>() where T : WindowsOptions, new()
        {
            yield return new Example("Run with the default options", new T());
            yield return new Example("Run with debug logging", new T { Level = "Debug" });
        }
    }
}
