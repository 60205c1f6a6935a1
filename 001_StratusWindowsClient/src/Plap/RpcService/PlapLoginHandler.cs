using System;
using System.Collections.Generic;
using System.Linq;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Interfaces;
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.RpcService
{
    /// <summary>
    /// Bridges the logon-screen RPC service and the client login flow: it keeps the latest pending
    /// login action, answers it for the pre-session login, and turns connection state and errors
    /// into a LoginContract.
    /// </summary>
    public class PlapLoginHandler : IServiceConfigHandler, IDisposable
    {
        public string SetupError { get; private set; }

        private ServiceError<ErrorCode> _lastError;

        private readonly StatusProvider _statusProvider;
        private readonly IConfiguratorManager _configurationManager;

        /// <summary>
        /// Set only by Dispose; once true, HandleLoginAction stops reacting to new login actions.
        /// </summary>
        private bool _stopRunning = false;
        /// <summary>
        /// True from a submitted login or onboarding pin until an error, cancel or logout clears
        /// it; GetLoginContract reports Waiting only while it is set.
        /// </summary>
        private bool _loginOnGoing = false;
        /// <summary>
        /// True after a pin is submitted, so GetPlapLoginContract stops offering the onboarding
        /// prompt and shows the login progress instead.
        /// </summary>
        private bool _onboarding = false;

        private ILoginAction _loginAction;
        private OnBoardingOtpAction _onboardingAction;

        public string PlapStatus
        {
            get => GetConnectionStatusString(_statusProvider.ConnectionStatus);
        }

        public bool Suspended
        {
            get => false;
        }

        public PlapLoginHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager)
        {
            _statusProvider = statusProvider;
            _configurationManager = configurationManager;
            statusProvider.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            statusProvider.SetupLogic.OnCreateProfileError += ProfileCreationFailed;
        }

        public void Dispose()
        {
            _stopRunning = true;
        }

        /// <summary>
        /// Clears the last error and the progress flags; it keeps _loginAction and
        /// _onboardingAction, which callers reset themselves.
        /// </summary>
        private void CleanState()
        {
            _statusProvider.CleanState();
            _lastError = null;
            _onboarding = false;
            _loginOnGoing = false;
        }

        /// <summary>
        /// Fired by SetupLogic when profile creation fails; the message shows up as the contract
        /// error and in SetupError.
        /// </summary>
        private void ProfileCreationFailed(Exception e)
        {
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, e.Message);
            SetupError = e.Message;
        }

        /// <summary>
        /// Reloads the setup and resubmits the pending login action; if none is pending and the
        /// service is logged in, it logs out so a fresh action gets raised.
        /// </summary>
        public void SetConfigRenewed()
        {
            CleanState();
            _statusProvider.SetupLogic.RetrieveSetup();
            
            // The stored action is preferred; otherwise the first pending consumer action is
            // taken, if it is a login action.
            var action = _loginAction ?? GetLoginAction();
            if (action == null)
            {
                if (_statusProvider.ConnectionStatus.IsLoggedIn())
                {
                    Log.Debug("No action exists and service is connected, logout!");
                    RequestLogout();
                }
                else
                    Log.Warn("No action exists, wait for service to respond with new");
            }
            else
            {
                _loginOnGoing = true;
                action.SubmitWithLinks(false, true);
            }
        }

        public void Reload()
        {          
            Log.Info($"Reloading configuration.");       
            SetConfigRenewed();
        }

        /// <summary>
        /// True only for a login action that is an authentication action and is not authenticating
        /// yet, meaning it can take credentials now.
        /// </summary>
        private bool CheckActionAuthenticating(ILoginAction loginAction)
        {
            return loginAction != null && !loginAction.Authenticating && loginAction is IAuthenticationsAction;
        }

        /// <summary>
        /// Order matters: an existing login of the same user wins over the active-session check,
        /// and credentials are cleared only when no usable action is left.
        /// </summary>
        public InitializeStatusCode Initialize(string username, string domain, string loggedInPlapUser, bool userActiveSession)
        {
            if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
            {
                Log.Info($"Requested user is already logged in.");
                return InitializeStatusCode.AlreadyLoggedIn;
            }

            if (userActiveSession)
            {
                Log.Info($"There is another user logged in already.");
                return InitializeStatusCode.OtherUserLoggedIn;
            }
            
            _onboardingAction = null;
            CleanState();
            // A usable action can be reused straight away, so the stored credentials and
            // connection are kept.
            if (CheckActionAuthenticating(_loginAction)) 
            {
                Log.Debug($"LoginAction is in good state.");
                return InitializeStatusCode.Initialized;
            }
            
            _configurationManager.RemoveCredentials();

            // A connection that belongs to another user is dropped and its action thrown away;
            // once disconnected, a reload is asked for to get a new login action.
            if (RequestLogout())
            {
                Log.Warn($"Service is connected but not from the requested user.");
                _loginAction = null;
            }
            else
            {
                Log.Info($"Reloading service to get a login action.");
                Reload();            
            }

            return InitializeStatusCode.Initializing;
        }

        /// <summary>
        /// Initialized only once the service is fully disconnected and holds an action that can
        /// take credentials.
        /// </summary>
        public InitializeStatusCode IsInitialized()
        {
            return !_statusProvider.ConnectionStatus.IsDisconnected() || !CheckActionAuthenticating(_loginAction)
                ? InitializeStatusCode.Initializing
                : InitializeStatusCode.Initialized;
        }

        private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser)
        {
            var userString = WindowsUser.CreateUserString(username, domain);
            // Matching is case-insensitive under the current culture, and counts only while the
            // service reports itself logged in.
            if (_statusProvider.ConnectionStatus.IsLoggedIn() &&
                string.Equals(userString, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase))
            {
                Log.Info($"Service is already logged in for user '{userString}', no need to reinitialize.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false, storing nothing, unless a login action can take credentials; otherwise
        /// the credentials are stored before SetConfigRenewed resubmits the action.
        /// </summary>
        public bool Login(Credentials credentials)
        {
            Log.Debug($"Doing login with '{credentials}'");
            
            if (!CheckActionAuthenticating(_loginAction))
            {
                Log.Warn($"Can't login, no action exists.");
                return false;
            }
            
            Log.Info($"Request to login for user '{credentials.Username}'");
            
            _configurationManager.StoreCredentials(credentials);
            SetConfigRenewed();
            
            return true;
        }

        /// <summary>
        /// Returns false with no effect when already disconnected, so callers can tell whether a
        /// logout actually took place.
        /// </summary>
        public bool RequestLogout()
        {
            if (_statusProvider.ConnectionStatus.IsDisconnected())
            {
                return false;
            }
            Log.Info($"Logging out PLAP service.");
            _loginOnGoing = false;
            _statusProvider.Logout(null, true);
            return true;
        }

        private enum ErrorCode
        {
            Success,
            Generic,
            Onboarding
        }

        public enum InitializeStatusCode
        {
            Initializing,
            Initialized,
            AlreadyLoggedIn,
            OtherUserLoggedIn
        }

        public enum LoginState
        {
            Stopped,
            Waiting,
            Success,
            OnboardingRequired,
            Error,
            ErrorOnboarding
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.NoneConnected:
                    return "Connected to 0 gateways.";
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// The onboarding prompt is shown only for a non-push OTP action with no pin submitted;
        /// push onboarding is reported through the waiting message.
        /// </summary>
        public LoginContract GetPlapLoginContract()
        {
            LoginContract contract;

            if (_onboardingAction != null && !_onboardingAction.Push && !_onboarding)
            {
                contract = GetOnboardingLoginContract();
            }
            else
            {                   
                contract = GetLoginContract();
            }
           
            Log.Debug($"Current login status '{contract.Status}'");
            // Adds a trailing period to the error, e.g. "Unsupported provider" becomes
            // "Unsupported provider.".
            contract.Error = _lastError?.ErrorMessage != null ? _lastError?.ErrorMessage + "." : null;
            
            return contract;
        }

        private LoginContract GetOnboardingLoginContract()
        {
            Log.Debug($"OnboardingAction found");
            var contract = new LoginContract
            {
                Status = LoginState.OnboardingRequired.ToString(),
                OnboardingSecret = _onboardingAction.Secret,
                OnboardingMessage = _onboardingAction.Message
            };
            if (!string.IsNullOrEmpty(_onboardingAction.Barcode))
            {
                contract.OnboardingImage = Utility.Graphics.ConvertToBitmap(_onboardingAction.Barcode);
            }
            return contract;
        }

        private LoginContract GetLoginContract()
        {
            var status = LoginState.Success;
            var waitingMessage = "";
            
            // Checked in order: a full connection beats any stored error, and an error beats a
            // login in progress.
            if (_statusProvider.ConnectionStatus == ConnectionStatus.Connected) 
            {
                Log.Debug($"Service is connected");      
                status = LoginState.Success;
            }
            else if (_lastError != null)
            {
                switch (_lastError.ErrorType)
                {
                    case ErrorCode.Onboarding:
                        Log.Info($"PLAP tried logging in using unsupported on-boarding '{_lastError.ErrorMessage}'");
                        status = LoginState.ErrorOnboarding;
                        break;
                    case ErrorCode.Generic:
                        Log.Info($"There are errors '{_lastError.ErrorMessage}'.");
                        status = LoginState.Error;
                        break;
                }
            } 
            else if (_loginOnGoing)
            {
                Log.Debug($"Waiting for service to handle request!");
                status = LoginState.Waiting;
                if (_onboardingAction != null && _onboardingAction.WaitingPush)
                {
                    Log.Debug($"Waiting for push onboarding");
                    waitingMessage = _onboardingAction.Message ?? Shared.Client.Resources.DisplayMessages.DefaultOnBoardingOtpPushMessage;
                }
                else
                {
                    waitingMessage = _statusProvider.ConnectionStatus.IsLoggedIn() ? "Connecting to Evsatix SDP" : "Signing into Evsatix SDP";
                }
            }
            else
            {
                // Reached when nothing is connected, there is no error and no login is going on.
                Log.Error($"Service stopped unexpectedly.");
                status = LoginState.Stopped;
            }

            return new LoginContract
            {
                Status = status.ToString(),
                WaitingMessage = waitingMessage
            };
        }

        /// <summary>
        /// Returns false when no onboarding action has been received; otherwise the state is
        /// cleared before the pin goes in, so older errors do not hide the new attempt.
        /// </summary>
        public bool Onboard(string pin)
        {
            if (_onboardingAction == null)
            {
                return false;
            }
            Log.Info($"Submitting onboarding pin.");
            CleanState();
            _onboarding = true;
            _loginOnGoing = true;
            _onboardingAction.Otp = pin;
            _onboardingAction.Submit();            
            return true;
        }

        /// <summary>
        /// Empty or non-login action updates are ignored, so the last stored login action is kept.
        /// </summary>
        private void ConsumerActionsUpdated()
        {
            var loginAction = GetLoginAction();
            if (loginAction == null)
            {
                return;
            }

            Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");
            _loginAction = loginAction;

            HandleLoginAction(loginAction);
        }

        private ILoginAction GetLoginAction()
        {
            var actions = _statusProvider.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0)
            {
                return null;
            }
            return actions.First() as ILoginAction;
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // Actions are left alone while authenticating or after dispose, which stops a second
            // response from starting.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Trace($"Service is authenticating or should be disposed");
            }
            else
            {
                var errors = GetErrors(loginAction);
                var hasErrors = errors != null && errors.Count > 0;
                if (hasErrors)
                {
                    Log.Trace($"Login action contained errors");
                    _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, string.Join(" ", errors));
                    _loginOnGoing = false;
                }
                else if (loginAction is OnBoardingOtpAction otpAction)
                {
                    Log.Debug($"Got onboarding action");
                    _onboardingAction = otpAction;
                }
                else if (CheckActionAuthenticating(loginAction))
                {
                    Log.Debug($"Got authentication action");
                }
                else
                {
                    // Any remaining action type is answered automatically from the stored
                    // configuration.
                    RespondToAction(loginAction);
                }
            }
        }

        /// <summary>
        /// A successful response returns early; for an unsupported provider, the error is recorded,
        /// progress is stopped and the action cancelled.
        /// </summary>
        private void RespondToAction(ILoginAction loginAction)
        {
           Log.Debug($"Responding to action.");
            
            try
            {
                loginAction.PlapResponse(_configurationManager);
                return;
            }
            catch (Shared.Service.Exceptions.OnboardingProviderNotSupportedException)
            {
                Log.Warn($"On-boarding with two-factor authentication not supported in PLAP.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
            }
            catch (Shared.Service.Exceptions.ProviderNotSupportedException)
            {
                Log.Warn($"Unsupported provider selected.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
            }
            
            _loginOnGoing = false;
            loginAction.Cancel();
        }

        /// <summary>
        /// Returns null when the action gives no error messages; only entries that hold an error
        /// are kept.
        /// </summary>
        private static List<string> GetErrors(ILoginAction loginAction)
        {
            return loginAction.GetErrorMessages()?.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
        }
    }
}
