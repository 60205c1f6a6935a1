using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// Measures wall-clock time from construction until Stop.
    /// </summary>
    public class Timing
    {
        private readonly DateTime _start;
        private DateTime _end;

        public Timing()
        {
            _start = DateTime.UtcNow;
        }

        public void Stop()
        {
            _end = DateTime.UtcNow;
        }

        /// <summary>
        /// Without a prior Stop, the end value is DateTime default and the result is a large
        /// negative number.
        /// </summary>
        public string DiffString()
        {
            return TimeDiffString(_start, _end);
        }

        private static double TimeDiff(DateTime start, DateTime now)
        {
            TimeSpan diff = now - start;
            // Rounded to two decimals, for example 1.234 s shows as "1.23".
            return Math.Round(diff.TotalSeconds, 2);
        }

        private static string TimeDiffString(DateTime start, DateTime now)
        {
            return $"{TimeDiff(start, now):0.00}";
        }
    }
}
