using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Never signs out for idleness.
    /// </summary>
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public event TriggerDelegate OnTrigger
        {
            add { }
            remove { }
        }

        public void Process(Time currentTime)
        {
        }
    }
}
