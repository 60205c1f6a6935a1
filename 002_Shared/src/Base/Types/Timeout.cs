using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// Tracks how long a condition has lasted and reports when it passes the timeout.
    /// </summary>
    public class Timeout
    {
        public enum Behavior
        {
            /// <summary>
            /// Inactive makes HasTimedOut always return true, and ForceNeverTimeout makes it always
            /// return false.
            /// </summary>
            Inactive,
            Normal,
            ForceNeverTimeout
        }

        private readonly Behavior _defaultBehavior;
        private readonly TimePassed _normalTimeout;
        private TimePassed _addedTime = 0;
        private Time? _errorTime;
        private bool _forceTimeout;

        public Timeout(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
        {
            _normalTimeout = timeout;
            _defaultBehavior = timeoutBehavior;
            TimeoutBehavior = timeoutBehavior;
        }

        protected TimePassed CurrentTimeout => _normalTimeout + _addedTime;
        public Behavior TimeoutBehavior { get; set; }

        /// <summary>
        /// Starts measuring from newTime and sets the behaviour to use from now on.
        /// </summary>
        public void ActivateTimeout(Time newTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            _errorTime = newTime;
        }

        /// <summary>
        /// The first call while measuring is not running starts the measurement and returns false.
        /// </summary>
        public virtual bool HasTimedOut(Time newTime)
        {
            if (TimeoutBehavior == Behavior.Inactive)
            {
                return true;
            }
            if (TimeoutBehavior == Behavior.ForceNeverTimeout)
            {
                return false;
            }

            return InternalHasTimedOut(newTime, CurrentTimeout);
        }

        private bool InternalHasTimedOut(Time newTime, TimePassed timeout)
        {
            var returnValue = false;

            if (_errorTime == null)
            {
                _errorTime = newTime;
            }

            // The force flag is only ever cleared here. On a timeout the start time moves to now,
            // so the next timeout needs another full period.
            if (_forceTimeout || (newTime - _errorTime) >= timeout)
            {
                _forceTimeout = false;
                returnValue = true;
                _errorTime = newTime;
            }
            return returnValue;
        }

        /// <summary>
        /// Goes back to the behaviour given at construction and drops any added time.
        /// </summary>
        public void Reset()
        {
            TimeoutBehavior = _defaultBehavior;
            _addedTime = 0.0;
            _errorTime = null;
        }

        public void AddTimeoutBuffer(TimePassed addedTime)
        {
            _addedTime += addedTime;
        }
    }

    /// <summary>
    ///     Timout with increasing timeout buffer up to a specified time
    /// </summary>
    public class TimeoutIncreasing : Timeout
    {
        private readonly TimePassed _threshold;

        public TimeoutIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal) : base(timeout, behavior)
        {
            _threshold = threshold;
            // The threshold is stored before this check runs, but a throw means the object is
            // never used.
            if (threshold < timeout)
            {
                throw new InvalidOperationException("Threshold can't be lower than timeout");
            }
        }

        /// <summary>
        /// After each timeout the period doubles, but never past the threshold. Example: timeout 5
        /// and threshold 20 give 5, 10, 20.
        /// </summary>
        public override bool HasTimedOut(Time newTime)
        {
            var timedOut = base.HasTimedOut(newTime);
            if (timedOut && CurrentTimeout <= _threshold)
            {
                AddTimeoutBuffer(CurrentTimeout.Min(_threshold - CurrentTimeout));
            }
            return timedOut;
        }
    }
}
