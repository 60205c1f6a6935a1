using Shared.App.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TrustedNetwork;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Base for the client's connection states. Each state decides which states may follow it and
    /// runs its own step of the business logic on every Process tick.
    /// </summary>
    internal abstract class InternalState : IInternalState
    {
        protected readonly BusinessLogic BusinessLogic;
        public ConnectionStatus ConnectionStatus { get; protected set; }

        internal InternalState(BusinessLogic businessLogic, ConnectionStatus status)
        {
            this.ConnectionStatus = status;
            this.BusinessLogic = businessLogic;
        }

        /// <summary>
        /// Returns false and leaves the current state in place when the target is not allowed.
        /// Otherwise the old state is discarded before the new one is prepared.
        /// </summary>
        public bool DoTransition(IInternalState newState)
        {
            if (!this.IsValidTransition(newState))
            {
                return false;
            }

            this.BusinessLogic.DiscardState(this);
            this.BusinessLogic.PrepareState(newState);
            return true;
        }

        protected abstract bool IsValidTransition(IInternalState newState);

        public abstract void Process(Time currentTime);
    }

}
