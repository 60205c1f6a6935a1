using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Drives one login round: auto login first, then a handler chosen by the last LoginState,
    /// resuming handlers that report NeedsProcessing.
    /// </summary>
    public class LoginLogic : IDisposable
    {
        private readonly LoginData _loginData;
        private readonly ISessionSettingsProvider _sessionSettingsProvider;
        private readonly StatusProvider _statusProvider;
        private readonly bool _autoLogin;
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly bool _isPlap;
        private bool _autoLoginEnabled = true;
        private LoginHandlerResult _loginResult;
        private ILoginHandler _handler;
        
        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, ISessionSettingsProvider sessionSettingsProvider, StatusProvider statusProvider, bool autoLogin,
            bool isPlap)
        {
            _loginData = loginData;
            _sessionSettingsProvider = sessionSettingsProvider;
            _statusProvider = statusProvider;
            _autoLogin = autoLogin;
            _loginHandlerFactory = loginHandlerFactory;
            _isPlap = isPlap;
        }

        public void Dispose()
        {
            _handler?.Dispose();
        }

        public void Release()
        {
            _handler?.Release();
        }

        /// <summary>
        /// Returns true once the state is LoggingIn; false on cancel, no handler, or a null result.
        /// </summary>
        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout)
        {
            // Is resumable handler?
            Task<LoginHandlerResult> loginTask;

            // A handler that reported NeedsProcessing is resumed without choosing a new one, and
            // stored-credential settings are left as they are.
            if (_loginResult?.LoginState == LoginState.NeedsProcessing)
            {
                loginTask = _handler.ProcessAsync();
            }
            else
            {
                if (_isPlap)
                {
                    _loginData.UseStoredCredentials = false;
                }
                else
                {
                    _loginData.UseStoredCredentials = !removeCredentialsOnLogout;
                }

                // True here means auto login already succeeded or the previous state was
                // LoggingIn, so no task is started.
                if (PrepareNextTask(_loginData, out var taskErrorMessage))
                {
                    return true;
                }

                // An error from auto login takes precedence over the previous result's error.
                loginTask = StartNewLoginTaskAsync(taskErrorMessage ?? _loginResult?.ErrorMessage, logoutErrorMessage);
                if (loginTask == null)
                {
                    return false;
                }
            }

            try
            {
                // Blocks on the task; a cancelled task surfaces as an AggregateException that
                // wraps TaskCanceledException.
                _loginResult = loginTask.Result;
            }
            catch (AggregateException e) when
                (e.InnerException is TaskCanceledException)
            {
                return false;
            }

            if (_loginResult == null)
            {
                return false;
            }

            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        private bool PrepareNextTask(LoginData loginData, out ErrorMessage errorMessage)
        {
            errorMessage = null;

            // Start with auto login?
            if (_autoLoginEnabled || _isPlap)
            {
                _autoLoginEnabled = false;

                // Try auto login and set handler depending on result.
                if (TryAutoLogin(loginData, out errorMessage))
                {
                    return true;
                }
            }
            else
            {
                // With no earlier result the state falls back to Login, which selects the provider
                // handler.
                var state = _loginResult?.LoginState ?? LoginState.Login;

                if (state == LoginState.LoggingIn)
                {
                    return true;
                }

                // GetHandler returns null for states other than Login and OnBoardingOtp, and
                // StartNewLoginTaskAsync then yields a null result.
                _handler = GetHandler(loginData, state);
            }

            return false;
        }

        private Task<LoginHandlerResult> StartNewLoginTaskAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
        {
            if (_handler == null)
            {
                return Task.FromResult<LoginHandlerResult>(null);
            }

            if (!_isPlap)
            {
                return _handler.StartAsync(errorMessage, logoutErrorMessage);
            }
            return _handler.StartAsync();
        }

        /// <summary>
        /// Loops while auto login keeps returning an intermediate state, swapping to the handler
        /// for that state each time.
        /// </summary>
        private bool TryAutoLogin(LoginData loginData, out ErrorMessage errorMessage)
        {
            errorMessage = null;
            _handler = _loginHandlerFactory.CreateFromProvider(loginData, _sessionSettingsProvider);

            var lastProcessed = false;
            while (!lastProcessed)
            {
                var autoLoginAttempted = _handler.AutoLogin(out var loginHandlerResult, _autoLogin,_isPlap);

                if (autoLoginAttempted)
                {
                    if (loginHandlerResult.LoginState == LoginState.LoggingIn)
                    {
                        return true;
                    }

                    // A Login state means the user must sign in interactively; the provider
                    // handler created above stays in place.
                    if (loginHandlerResult.LoginState == LoginState.Login)
                    {
                        return false;
                    }

                    try
                    {
                        _handler = GetHandler(loginData, loginHandlerResult.LoginState);
                    }
                    catch (ErrorMessageException e)
                    {
                        errorMessage = e.ErrorMessage;
                        _handler = GetHandler(loginData, LoginState.Login);
                        lastProcessed = true;
                    }
                }
                else
                {
                    // When auto login is declined or fails, the loop stops and any error from its
                    // result is carried into the interactive login.
                    lastProcessed = true;
                    errorMessage = loginHandlerResult?.ErrorMessage;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for any state without a handler.
        /// </summary>
        private ILoginHandler GetHandler(LoginData loginData, LoginState newState)
        {
            switch (newState)
            {
                case LoginState.Login:
                    return _loginHandlerFactory.CreateFromProvider(loginData, _sessionSettingsProvider);
                case LoginState.OnBoardingOtp:
                    return _loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData, _sessionSettingsProvider, _statusProvider);
            }

            return null;
        }
    }
}
