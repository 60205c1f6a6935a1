using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// A login step in the UI that can also send the user to setup or to login.
    /// </summary>
    public interface ILoginAction : Types.IViewAction, IAction
    {
        bool Authenticating { get; set; }
        bool GoToSetup { get; }
        bool GoToLogin { get; }
        void PlapResponse(IConfiguratorManager configurationManager);
        void ServiceResponse(IConfiguratorManager configurationManager);
        /// <summary>
        /// Submits the action and sets where to go next; `goToLogin` defaults to false.
        /// </summary>
        void SubmitWithLinks(bool goToSetup, bool goToLogin = false);
    }
}
