using System.ComponentModel;

namespace Shared.Debug
{
    /// <summary>
    /// The Description text matches each member's name.
    /// </summary>
    public enum OperatingSystem
    {
        [Description("Osx")] Osx,

        [Description("Windows")] Windows,

        [Description("Linux")] Linux
    };

    /// <summary>
    /// Members run from most verbose (Dump) to most severe (Fatal).
    /// </summary>
    public enum LogLevel
    {
        Dump,
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
