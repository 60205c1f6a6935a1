using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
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
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Second-factor handler for on-boarding with a FIDO2 security key. The key exchange runs on a
    /// background task, and HandleInput polls it until HasResult is set.
    /// </summary>
    public class OnBoardingOtpFIDO2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Set by the background task and read on the processing thread once HasResult is true. A
        /// non-null value sends the user back to the login screen with this message.
        /// </summary>
        private ErrorMessage _backToLoginError;
        private readonly IFIDO2Communication _fido2Communication;
        private FIDO2OtpTask _fido2Task;


        public OnBoardingOtpFIDO2LoginHandler(ISessionSettingsProvider sessionSettingsProvider,
            StatusProvider statusProvider, ControllerLoginApi controllerLoginApi,
            IFIDO2Communication fido2Communication, LoginData loginData) : base(sessionSettingsProvider,
            statusProvider, controllerLoginApi, loginData)
        {
            _fido2Communication = fido2Communication;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        /// <summary>
        /// Only flags the running task as canceled. The loop sees the flag at its next check and
        /// exits without touching the handler state.
        /// </summary>
        protected override void CleanUp(OnBoardingOtpAction action)
        {
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
            }

            _fido2Task = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            if (_fido2Task != null)
            {
                _fido2Task.Canceled = true;
                _fido2Task = null;
                action.WaitingPush = false;
            }

            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.FIDO2 = true;
        }

        /// <summary>
        /// The loop retries until the key returns a response, the task is canceled, or an error
        /// sends the user back to login. The finally block always sets HasResult, so HandleInput
        /// never waits forever.
        /// </summary>
        private void StartOtpTask(OnBoardingOtpAction action)
        {
            var fido2Task = new FIDO2OtpTask();
            _backToLoginError = null;
            fido2Task.Task = Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        string response = null;
                        var fido2Seed = (FIDO2Otp)LoginData.OnBoardingOtpSeed;
                        var lastError = Fido2ErrorCode.NoError;
                        while (!fido2Task.Canceled)
                        {
                            var fidoChallenge = fido2Seed.Challenge;

                            // PIN is required but not yet entered. Probing the key here detects a
                            // denial, which drops the PIN prompt. Any other result waits 500 ms
                            // and loops until the user enters a PIN.
                            if (action.FIDO2PinRequired && action.Fido2Pin == null)
                            {
                                var authResult =
                                    await this.AuthenticateOrRegisterAsync(fido2Seed.IsRegistrationFlow, fidoChallenge);
                                if (authResult.ErrorCode.error_code == Fido2ErrorCode.FidoErrOperationDenied)
                                {
                                    lastError = authResult.ErrorCode.error_code;
                                    action.FIDO2PinRequired = false;
                                    action.Processing = false;
                                    RequestNewInput(action, false);
                                    continue;
                                }

                                await Task.Delay(500);
                                continue;
                            }

                            // The PIN goes inside the challenge JSON sent to the key, so a
                            // non-JSON challenge makes JObject.Parse throw.
                            if (action.Fido2Pin != null)
                            {
                                var challengeJson = JObject.Parse(fido2Seed.Challenge);
                                challengeJson["pin"] = action.Fido2Pin;
                                fidoChallenge = challengeJson.ToString();
                            }

                            Fido2Error result;
                            using (var cancellationSource = new System.Threading.CancellationTokenSource())
                            {
                                // If the key call with a PIN takes longer than 500 ms, the PIN
                                // prompt is cleared early so the UI leaves processing. Cancelling
                                // the token once the call returns stops that continuation.
                                if (!string.IsNullOrEmpty(action.Fido2Pin))
                                {
                                    Task.Delay(500, cancellationSource.Token).ContinueWith(
                                        _ =>
                                        {
                                            action.FIDO2PinRequired = false;
                                            action.Processing = false;
                                            this.RequestNewInput(action, false);
                                        }, cancellationSource.Token,
                                        TaskContinuationOptions.NotOnCanceled,
                                        TaskScheduler.Default);
                                }

                                // authenticate
                                var fido2Result =
                                    await this.AuthenticateOrRegisterAsync(fido2Seed.IsRegistrationFlow, fidoChallenge);
                                cancellationSource.Cancel();
                                response = fido2Result.Result;
                                result = fido2Result.ErrorCode;
                            }

                            // A cancel that arrives during the key call discards its result, and
                            // no login request is sent.
                            if (fido2Task.Canceled)
                            {
                                return;
                            }

                            if (!string.IsNullOrEmpty(response) && result.error_code == Fido2ErrorCode.NoError)
                            {
                                break;
                            }

                            //PIN issues
                            if (result.IsPinInvalid())
                            {
                                lastError = result.error_code;
                                action.Fido2Pin = null;
                                action.FIDO2PinRequired = true;
                                action.Processing = false;

                                if (result.error_code == Fido2ErrorCode.FidoErrPinAuthBlocked)
                                {
                                    action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2PinBlocked);
                                }
                                else
                                {
                                    action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2InvalidPinError);
                                }

                                RequestNewInput(action, false);

                                continue;
                            }

                            // let it run again to avoid endless loop
                            if (lastError == result.error_code)
                            {
                                await Task.Delay(500);
                                continue;
                            }

                            lastError = result.error_code;

                            Log.Info(
                                $"FIDO2 Result: {result.error_code} - {result.error_text}");
                            // Retry if device is not available
                            if (result.ShouldRetry())
                            {
                                // Display and go back into input state
                                action.ErrorMessage = null;
                                RequestNewInput(action, false);
                                continue;
                            }

                            if (result.IsInvalidKey())
                            {
                                action.ErrorMessage =
                                    new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
                                RequestNewInput(action, false);
                                continue;
                            }

                            if (result.error_code == Fido2ErrorCode.UserCancelled)
                            {
                                _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2UserCancelled);
                                // go back to login
                                break;
                            }

                            if (result.IsPinRequired())
                            {
                                action.FIDO2PinRequired = true;
                                action.Processing = false;
                                action.ErrorMessage = null;
                                RequestNewInput(action, false);
                                continue;
                            }

                            _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2InternalError);
                            // go back to login
                            break;
                        }

                        // Null here means the loop ended on an error or a user cancel, and no
                        // login is attempted.
                        if (response != null)
                        {
                            LoginApi.LoginWithOnBoardingOtp(LoginData, response, ref fido2Task.Canceled);
                        }
                    }
                    catch (NoEntitlementException)
                    {
                        _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
                    }
                    catch (ErrorMessageException e)
                    {
                        // Marking the task canceled stops LoginWithOnBoardingOtp and the loop from
                        // doing further work after a failure.
                        fido2Task.Canceled = true;
                        _backToLoginError = new ErrorMessage(e.Message);
                    }
                    catch (OnBoardingLoginException)
                    {
                        fido2Task.Canceled = true;
                        _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
                    }
                    catch (Exception e)
                    {
                        Log.Info($"FIDO2 on-boarding failed: {e.Message}");
                        fido2Task.Canceled = true;
                        _backToLoginError = new ErrorMessage(DisplayMessages.FIDO2InternalError);
                    }
                }
                finally
                {
                    // Always runs, even on an unhandled exception, so that HandleInput's next pass
                    // sees HasResult and ends the flow.
                    fido2Task.HasResult = true;
                    RequireProcessing();
                }
            });
            _fido2Task = fido2Task;
        }

        private async Task<FIDO2Result> AuthenticateOrRegisterAsync(bool isRegister, string fidoChallenge)
        {
            if (isRegister)
            {
                return await _fido2Communication.RegisterAsync(fidoChallenge);
            }
            else
            {
                return await _fido2Communication.AuthenticateAsync(fidoChallenge);
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }

        /// <summary>
        /// First call shows the input and starts the task. Later calls do nothing until the task
        /// finishes, then the result either finishes the login or returns to login with the error.
        /// The state is reset afterwards so a new attempt starts fresh.
        /// </summary>
        protected override void HandleInput(OnBoardingOtpAction action)
        {
            if (_fido2Task == null)
            {
                RequestNewInput(action, false);
                StartOtpTask(action);
            }
            else if (_fido2Task.HasResult)
            {
                if (_backToLoginError != null)
                {
                    GoBackToLogin(_backToLoginError);
                }
                else
                {
                    try
                    {
                        Finish(LoginState.LoggingIn);
                    }
                    catch (ErrorMessageException e)
                    {
                        GoBackToLogin(e.ErrorMessage);
                    }
                }

                _backToLoginError = null;
                _fido2Task = null;
            }
        }
    }
}
