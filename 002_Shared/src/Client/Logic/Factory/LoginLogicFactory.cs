using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Holds one login handler factory and makes a new login logic for each login attempt.
    /// </summary>
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        public LoginLogic Create(LoginData loginData, ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, bool autoLogin, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, loginData, sessionSettingsProvider, statusProvider, autoLogin, keepActionData);
        }
    }
}
