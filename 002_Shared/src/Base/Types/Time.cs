using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// Seconds elapsed since this type was first used, which gives a process-wide starting point.
    /// </summary>
    public struct Time
    {
        internal readonly double SecondsSinceStart;
        /// <summary>
        /// Captured once per process on first access to the type.
        /// </summary>
        private static readonly DateTime StartTime = DateTime.UtcNow;

        private Time(double secondsSinceStart = 1)
        {
            SecondsSinceStart = secondsSinceStart;
        }

        public override string ToString()
        {
            return $"[time:{SecondsSinceStart}]";
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time((DateTime.UtcNow - StartTime).TotalSeconds);
        }

        public static Time operator ++(Time currentTime)
        {
            return new Time(currentTime.SecondsSinceStart + 1);
        }

        public static implicit operator Time(double seconds)
        {
            // Casting to float drops precision; large second counts lose their fractional part.
            return new Time((float) seconds);
        }

        /// <summary>
        /// Adding two points in time gives a TimePassed value.
        /// </summary>
        public static TimePassed operator +(Time lhs, Time rhs) => lhs.SecondsSinceStart + rhs.SecondsSinceStart;
        public static TimePassed operator -(Time lhs, Time rhs) => lhs.SecondsSinceStart - rhs.SecondsSinceStart;
        public static bool operator >=(Time lhs, Time rhs) => lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
        public static bool operator <=(Time lhs, Time rhs) => lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
    }
}
