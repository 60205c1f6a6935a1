using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Raised by the idle logic; it carries no arguments.
    /// </summary>
    public delegate void TriggerDelegate();

    /// <summary>
    /// Driven by an external loop: the caller passes the current time on each Process call.
    /// </summary>
    public interface IClientIdleLogic
    {
        event TriggerDelegate OnTrigger;
        /// <summary>
        /// The trigger check is based on the time passed in here.
        /// </summary>
        void Process(Time currentTime);
    }
}
