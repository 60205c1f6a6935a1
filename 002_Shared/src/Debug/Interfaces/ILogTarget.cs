using System;

namespace Shared.Debug.Interfaces
{
    /// <summary>
    /// A destination for log output.
    /// </summary>
    public interface ILogTarget
    {
        void Log(DateTime time, LogLevel level, string output);
    }
}
