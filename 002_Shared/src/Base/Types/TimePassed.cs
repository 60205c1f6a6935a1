namespace Shared.Base.Types
{
    /// <summary>
    /// Time span in seconds; it can be negative because subtraction is not clamped.
    /// </summary>
    public struct TimePassed
    {
        private readonly double _seconds;
        private TimePassed(double seconds) => _seconds = seconds;

        public override string ToString()
        {
            return $"delta:{_seconds}";
        }

        public TimePassed Min(TimePassed other) => this < other ? this : other;

        public static TimePassed operator +(TimePassed start, TimePassed passed) => start._seconds + passed._seconds;
        public static TimePassed operator -(TimePassed start, TimePassed passed) => start._seconds - passed._seconds;
        /// <summary>
        /// A point in time plus a span gives a later point in time.
        /// </summary>
        public static Time operator +(Time start, TimePassed passed) => start.SecondsSinceStart + passed._seconds;

        /// <summary>
        /// Lets plain second values be assigned, for example 0.0 in Timeout.
        /// </summary>
        public static implicit operator TimePassed(double seconds) => new TimePassed(seconds);

        public static bool operator >=(TimePassed lhs, TimePassed rhs) => lhs._seconds >= rhs._seconds;
        public static bool operator <=(TimePassed lhs, TimePassed rhs) => lhs._seconds <= rhs._seconds;
        public static bool operator >(TimePassed lhs, TimePassed rhs) => lhs._seconds > rhs._seconds;
        public static bool operator <(TimePassed lhs, TimePassed rhs) => lhs._seconds < rhs._seconds;
    }
}
