using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Handler for a typed one-time code. Each input makes one synchronous login request on the
    /// calling thread.
    /// </summary>
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Never set to true here, so the login call cannot be canceled from this handler.
        /// </summary>
        private bool _cancelled;

        public OnBoardingOtpLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
            StatusProvider statusProvider, ControllerLoginApi controllerLoginApi, LoginData loginData) : base(
            sessionSettingsProvider,
            statusProvider, controllerLoginApi, loginData)
        {
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.ExtraErrorMessage = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            var message = DisplayMessages.DefaultOnBoardingOtpMessage;
            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                // The configured message may contain a placeholder that is filled from the seed,
                // for example a RADIUS challenge text.
                message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage,
                    LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;

            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // An empty code is still sent, so the server decides whether it is rejected.
            action.Otp ??= "";
            try
            {
                LoginApi.LoginWithOnBoardingOtp(LoginData, action.Otp, ref _cancelled);
                try
                {
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException e)
                {
                    GoBackToLogin(e.ErrorMessage);
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                RequestNewInput(action, false);
            }
            catch (OnBoardingLoginException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
            }
            catch (HttpPreconditionFailedException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (RadiusReinitializeException e)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException)
                {
                }

                RequestNewInput(action, false);
            }
            catch (NoEntitlementException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
