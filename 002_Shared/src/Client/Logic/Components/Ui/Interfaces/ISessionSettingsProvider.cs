using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Gives access to the action center, the session details and the settings defined by the
    /// controller.
    /// </summary>
    public interface ISessionSettingsProvider
    {
        IActionCenter ActionCenter { get; }
        SessionDetailsHandler SessionDetailsHandler { get; }
        ControllerDefinedClientSettings ClientSettings { get; }
    }
}
