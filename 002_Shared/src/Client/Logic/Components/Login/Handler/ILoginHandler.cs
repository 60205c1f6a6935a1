using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Runs the login flow; dispose it once the flow is over.
    /// </summary>
    public interface ILoginHandler : IDisposable
    {
        /// <summary>
        /// Returns true when auto-login was attempted; the outcome is written to `loginResult`.
        /// </summary>
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);
        Task<LoginHandlerResult> StartAsync();
        /// <summary>
        /// Starts the flow with an error to display; the logout error message is optional.
        /// </summary>
        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
        /// <summary>
        /// Moves the flow forward one step.
        /// </summary>
        Task<LoginHandlerResult> ProcessAsync();
        void Release();
    }
}
