using System;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Handler for approval by push notification. The request starts as soon as the action data is
    /// filled and blocks on a background task until the push is answered.
    /// </summary>
    public class OnBoardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private PushOtpTask _pushTask;

        public OnBoardingOtpPushLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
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
        }

        protected override void CleanUp(OnBoardingOtpAction action)
        {
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
            }

            _pushTask = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with Push.");
            if (_pushTask != null)
            {
                _pushTask.Canceled = true;
                _pushTask = null;
                action.WaitingPush = false;
                RequestNewInput(action, false);
            }

            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // The push screen has nothing to show for the RADIUS placeholder, so it is removed
            // instead of filled.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.RadiusMessagePlaceholder, string.Empty) ??
                             DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.Push = true;
            action.WaitingPush = true;
            StartOtpTask();
        }

        /// <summary>
        /// The literal "push" is sent in place of a code. When the task is canceled, HasResult
        /// stays false and RequireProcessing is not called, so a canceled request never finishes
        /// the flow.
        /// </summary>
        private void StartOtpTask()
        {
            var pushTask = new PushOtpTask();
            pushTask.Task = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    LoginApi.LoginWithOnBoardingOtp(LoginData, "push", ref pushTask.Canceled);
                }
                finally
                {
                    if (!pushTask.Canceled)
                    {
                        pushTask.HasResult = true;
                        RequireProcessing();
                    }
                }
            });
            _pushTask = pushTask;
        }

        /// <summary>
        /// Three states: no task yet (start one and wait), task still running (keep showing the
        /// wait), or task done (read its outcome).
        /// </summary>
        protected override void HandleInput(OnBoardingOtpAction action)
        {
            if (_pushTask == null)
            {
                StartOtpTask();
                action.WaitingPush = true;
                RequestNewInput(action, false);
            }
            else if (_pushTask != null && !_pushTask.HasResult)
            {
                RequestNewInput(action, false);
            }
            else
            {
                action.WaitingPush = false;
                try
                {
                    // The task is already complete here, so Wait only rethrows its exception
                    // wrapped in an AggregateException.
                    _pushTask.Task.Wait();
                    try
                    {
                        Finish(LoginState.LoggingIn);
                    }
                    catch (ErrorMessageException e)
                    {
                        GoBackToLogin(e.ErrorMessage);
                    }
                }
                catch (AggregateException e)
                {
                    // Known login errors are mapped to a retry or a return to login. Any other
                    // exception makes Handle rethrow.
                    e.Handle(ex =>
                    {
                        if (ex is ErrorMessageException emex)
                        {
                            action.ErrorMessage = emex.ErrorMessage;
                            action.ExtraErrorMessage = emex.ExtraErrorMessage;
                            RequestNewInput(action, false);
                            return true;
                        }

                        if (ex is HttpPreconditionFailedException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                            return true;
                        }

                        if (ex is OnBoardingLoginException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
                            return true;
                        }

                        if (ex is NoEntitlementException)
                        {
                            GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
                            return true;
                        }

                        return false;
                    });
                }

                // Cleared in every handled case, so the next input starts a new push request.
                _pushTask = null;
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
