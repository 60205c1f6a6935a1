using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// One state of the client state machine.
    /// </summary>
    public interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }
        /// <summary>
        /// Returns whether the move to newState was taken.
        /// </summary>
        bool DoTransition(IInternalState newState);
        void Process(Time currentTime);
    }
}
