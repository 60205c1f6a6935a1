using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Raised when the update state changes.
    /// </summary>
    public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);
    
    public interface IVersionUpdateLogic
    {
        /// <summary>
        /// Handle an incoming version update request.
        ///
        /// If an update should be performed according to the Logic, it starts the process.
        /// </summary>
        /// <returns>true if an update should be triggered</returns>
        bool TriggerVersionUpdate(string url);

        /// <summary>
        /// True when an accepted update has not yet run.
        /// </summary>
        bool HasPendingVersionUpdate();

        /// <summary>
        /// On false, errorMessage explains the failure.
        /// </summary>
        bool StartUpdating(out ErrorMessage errorMessage);

        event UpdateStateChangedDelegate UpdateStateChanged;
    }
}
