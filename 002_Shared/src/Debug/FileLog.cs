using System;
using System.IO;
using System.Text;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Appends each log line to NAME.log in the given folder, which is created when missing.
    /// </summary>
    public class FileLog : ILogTarget
    {
        private readonly object _lock = new object();

        private readonly string _filePath;

        public FileLog(string folder, string name = null)
        {
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, (name ?? "client") + ".log");
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_filePath, $"{time:yyyy-MM-dd HH:mm:ss.fff} {output}{Environment.NewLine}", Encoding.UTF8);
                }
                catch (IOException)
                {
                    // A log line that cannot be written is dropped rather than failing the caller.
                }
            }
        }
    }
}
