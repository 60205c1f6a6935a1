using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The single place that holds pending actions, app shortcuts and app launch events.
    /// </summary>
    public interface IActionCenter : IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        AppShortcutStore AppShortcutStore { get; set; }
        event AppTriggeredDelegate OnAppTriggered;
        event AppCancelledDelegate OnAppCancelled;
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        void CleanUp();
        /// <summary>
        /// Adds the action to the pending list so it can collect input.
        /// </summary>
        void RequestNewInput(IAction action);
        /// <summary>
        /// With `silent` set to true, the action is removed without notifying listeners.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
    }
}
