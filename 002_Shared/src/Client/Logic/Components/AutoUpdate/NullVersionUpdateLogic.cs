using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Used by clients that never update themselves. Every call reports that there is no update,
    /// and UpdateStateChanged is never raised.
    /// </summary>
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;
        public bool TriggerVersionUpdate(string url)
        {
            return false;
        }

        public bool HasPendingVersionUpdate()
        {
            return false;
        }
        
        public bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            return false;
        }
    }
}
