using System.Diagnostics;

namespace Shared.Debug
{
    public class LogTraceListener : TraceListener
    {
        /// <summary>
        /// Write and WriteLine both go to Log.Raw, so partial writes from TraceListener end up as
        /// separate log entries.
        /// </summary>
        public override void Write(string message) => Log.Raw(message);
        public override void WriteLine(string message) => Log.Raw(message);
    }
    public static class LogTraceSourceCreator
    {
        public static TraceSource CreateDefaultTraceSource(string name)
        {
            // Only Debug, Trace and Dump thresholds enable tracing; Info and above turn the source
            // off.
            var switchLevel = Log.Level switch
            {
                LogLevel.Debug => SourceLevels.Verbose,
                LogLevel.Trace => SourceLevels.All,
                LogLevel.Dump => SourceLevels.All,
                _ => SourceLevels.Off
            };
            
            var source = new TraceSource(name) {Switch = {Level = switchLevel}};
            source.Listeners.Add(new LogTraceListener());
            return source;
        }
    }
}
