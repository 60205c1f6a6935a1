using System;
using System.Threading;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Raises OnTriggered (with force = false, on a thread-pool thread) every interval once
    /// ScheduleNewUpdate has started it: first after one interval when initialDelay is set, at
    /// once otherwise. ScheduleNewUpdate restarts the count; Reset stops it until the next
    /// ScheduleNewUpdate.
    /// </summary>
    public class UpdateScheduler
    {
        private readonly int _interval;
        private readonly bool _initialDelay;
        private readonly Timer _timer;

        public event Action<bool> OnTriggered;

        public UpdateScheduler(int interval, bool initialDelay)
        {
            _interval = interval;
            _initialDelay = initialDelay;
            _timer = new Timer(_ => OnTriggered?.Invoke(false), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        public void ScheduleNewUpdate()
        {
            _timer.Change(_initialDelay ? _interval : 0, _interval);
        }

        public void Reset()
        {
            _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
    }
}
