using System;
using System.Linq;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Hands each log line to every target given; null targets are skipped.
    /// </summary>
    public class CompositeLogger : ILogTarget
    {
        private readonly ILogTarget[] _targets;

        public CompositeLogger(params ILogTarget[] targets)
        {
            _targets = targets.Where(target => target != null).ToArray();
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            foreach (var target in _targets)
            {
                target.Log(time, level, output);
            }
        }
    }
}
