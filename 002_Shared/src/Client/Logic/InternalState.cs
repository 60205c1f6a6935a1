using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Base for connection states; each subclass decides which successor states it accepts, and the
    /// shared logic performs the swap.
    /// </summary>
    public abstract class InternalState<T> : IInternalState where T : IStateLogic
    {
        protected readonly T Logic;

        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(T logic, ConnectionStatus connectionStatus = ConnectionStatus.Idle)
        {
            Logic = logic;
            ConnectionStatus = connectionStatus;
        }

        public bool DoTransition(IInternalState newState)
        {
            // A rejected transition leaves the current state fully in place; callers must check
            // the result rather than assume the move happened.
            if (!IsValidTransition(newState))
            {
                return false;
            }

            // The old state is discarded before the new one is prepared, so teardown of this state
            // always runs before setup of the next.
            Logic.DiscardState(this);
            Logic.PrepareState(newState);
            return true;
        }

        /// <summary>
        /// Logic of checking if transition to newState from current state is valid. If it IS, return TRUE
        /// </summary>
        protected abstract bool IsValidTransition(IInternalState newState);

        public abstract void Process(Time currentTime);
    }
}
