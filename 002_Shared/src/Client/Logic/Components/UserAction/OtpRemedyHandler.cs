using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Drives one-time-code challenges: codes typed by the user, push approvals and codes produced
    /// by a FIDO2 security key, each bound to the action's activate, deactivate, cancel and input
    /// events.
    /// </summary>
    public class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Wires the activate, deactivate and cancel events so one background loop per activation
        /// keeps asking the key for a code until it succeeds, is cancelled or the user cancels on
        /// the device.
        /// </summary>
        internal void StartFIDO2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            action.OnActivate += () =>
            {
                Log.Info("Activate FIDO2 remedy.");
                // A second activation while a loop still runs is ignored, so two loops never talk
                // to the same key at once.
                if (action.FIDO2Task != null)
                {
                    Log.Warn("Potential logic bug: Attempt to activate FIDO2 remedy twice.");
                    return;
                }

                var fido2Task = new Login.Tasks.FIDO2OtpTask();
                fido2Task.Task = Task.Run(async () =>
                {
                    string otp = null;
                    Fido2ErrorCode lastErrorCode = Fido2ErrorCode.NoError;
                    try
                    {
                        while (!fido2Task.Canceled)
                        {
                            // While a PIN is needed but not yet entered, the key is still polled
                            // so a denial can switch the prompt back to touch-only; otherwise the
                            // loop just waits 500 ms and checks again.
                            if (action.FIDO2PinRequired && action.Fido2Pin == null)
                            {
                                FIDO2Result result = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, fido2Request.Challenge);
                                if (result.ErrorCode.error_code == Fido2ErrorCode.FidoErrOperationDenied)
                                {
                                    lastErrorCode = result.ErrorCode.error_code;
                                    action.FIDO2PinRequired = false;
                                    action.Processing = false;
                                    RequestNewInput(action);
                                    continue;
                                }

                                await Task.Delay(500);
                                continue;
                            }

                            string challenge = fido2Request.Challenge;
                            // The PIN travels inside the JSON challenge as a "pin" property;
                            // without a PIN the challenge is sent unchanged.
                            if (action.Fido2Pin != null)
                            {
                                var obj = Newtonsoft.Json.Linq.JObject.Parse(fido2Request.Challenge);
                                obj["pin"] = action.Fido2Pin;
                                challenge = obj.ToString();
                            }

                            var cts = new System.Threading.CancellationTokenSource();
                            Fido2Error error;
                            try
                            {
                                // If the key call is still running after 500 ms, the PIN was
                                // accepted and the key is waiting for a touch, so the prompt is
                                // refreshed out of its processing state; cancelling the token
                                // stops this once the call returns first.
                                if (!string.IsNullOrEmpty(action.Fido2Pin))
                                {
                                    _ = Task.Delay(500, cts.Token).ContinueWith((t) =>
                                    {
                                        action.FIDO2PinRequired = false;
                                        action.Processing = false;
                                        RequestNewInput(action);
                                    }, cts.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
                                }

                                FIDO2Result response = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, challenge);
                                cts.Cancel();

                                otp = response.Result;
                                error = response.ErrorCode;
                            }
                            finally
                            {
                                cts.Dispose();
                            }

                            // A cancel that arrives during the key call wins over any result, and
                            // the action state is left as it is.
                            if (fido2Task.Canceled)
                                return;

                            if (!string.IsNullOrEmpty(otp) && error.error_code == Fido2ErrorCode.FidoOk)
                                break;

                            // A wrong or blocked PIN clears the stored PIN and asks for it again,
                            // with a blocked-specific message when the key has locked PIN entry.
                            if (error.IsPinInvalid())
                            {
                                lastErrorCode = error.error_code;
                                action.Fido2Pin = null;
                                action.FIDO2PinRequired = true;
                                action.Processing = false;
                                if (error.error_code == Fido2ErrorCode.FidoErrPinAuthBlocked)
                                {
                                    action.ErrorMessage = new Ui.Types.ErrorMessage(Client.Resources.DisplayMessages.FIDO2PinBlocked);
                                }
                                else
                                {
                                    action.ErrorMessage = new Ui.Types.ErrorMessage(Client.Resources.DisplayMessages.FIDO2InvalidPinError);
                                }

                                RequestNewInput(action);
                                continue;
                            }

                            // The same failure twice in a row is not shown again; the loop only
                            // waits 500 ms and retries, so a key that stays in one error state
                            // does not flood the UI.
                            if (lastErrorCode == error.error_code)
                            {
                                await Task.Delay(500);
                                continue;
                            }

                            lastErrorCode = error.error_code;
                            Log.Info($"FIDO2 Result: {error.error_code} - {error.error_text}");
                            Ui.Types.ErrorMessage errorMessage = null;
                            bool retry = false;
                            if (error.IsInvalidKey())
                            {
                                errorMessage = new(Client.Resources.DisplayMessages.FIDO2IncorrectKeyError);
                            }
                            else if (error.error_code == Fido2ErrorCode.UserCancelled)
                            {
                                errorMessage = new(Client.Resources.DisplayMessages.FIDO2UserCancelled);
                            }
                            else if (error.IsPinRequired())
                            {
                                action.FIDO2PinRequired = true;
                                action.Processing = false;
                            }
                            else if (error.ShouldRetry())
                            {
                                retry = true;
                            }
                            else
                            {
                                Log.Error($"Error while using FIDO2 device: {error.error_code} - {error.error_text}");
                                errorMessage = new(Client.Resources.DisplayMessages.InternalError);
                            }

                            action.ErrorMessage = errorMessage;
                            // Processing stays on only for retryable errors, so the spinner
                            // remains while the loop tries again.
                            action.Processing = retry;
                            RequestNewInput(action);
                            // Cancelling on the device ends the loop without a code, so nothing is
                            // validated.
                            if (lastErrorCode == Fido2ErrorCode.UserCancelled)
                                break;
                        }

                        if (otp != null)
                        {
                            ValidateOtp(new OtpRequestInformation(action.RemedyProperties, otp, null, action.Timeout, false, true, action.SendPassword), action, ref fido2Task.Canceled);

                            ShowSuccessfulFeedback(action);
                        }
                    }
                    catch (Client.Logic.Exceptions.ErrorMessageException ex)
                    {
                        fido2Task.Canceled = true;
                        action.ErrorMessage = new(ex.Message);
                        action.Processing = false;
                        RequestNewInput(action);
                    }
                    finally
                    {
                        // A cancelled task's slot is left alone, because deactivate or cancel may
                        // already have cleared it or a newer task may own it.
                        if (!fido2Task.Canceled)
                            action.FIDO2Task = null;
                    }
                });
                // Stored only after Task.Run starts, so a very fast finish can clear the slot
                // before it is set here.
                action.FIDO2Task = fido2Task;
            };

            action.OnDeactivate += () =>
            {
                Log.Info("Deactivate FIDO2 remedy.");
                if (action.FIDO2Task != null)
                {
                    action.FIDO2Task.Canceled = true;
                }
                action.FIDO2Task = null;
            };
            // Deactivate is added before ResetEvents and cancel after it; any handler cleared by
            // the reset no longer fires.
            action.ResetEvents();
            action.OnCancel += () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                if (action.FIDO2Task != null)
                {
                    action.FIDO2Task.Canceled = true;
                }
                action.FIDO2Task = null;
                Logic.RemoveRequest(action);
            };
        }

        private async Task<FIDO2Result> AuthenticateOrRegisterAsync(bool isRegistration, string fidoChallenge)
        {
            return isRegistration ? await Logic.FIDO2Communication.RegisterAsync(fidoChallenge) : await Logic.FIDO2Communication.AuthenticateAsync(fidoChallenge);
        }

        /// <summary>
        /// Push starts a validation in the background when the action activates; once it finishes,
        /// the action is queued again so Process can pick up the result.
        /// </summary>
        internal void StartOtpTask(OtpAction action)
        {
            action.ResetEvents();
            action.OnActivate += () =>
            {
                Login.Tasks.PushOtpTask pushTask = new();
                pushTask.Task = Task.Run(() =>
                {
                    try
                    {
                        OtpRequestInformation info = new(action.RemedyProperties, "push", null, action.Timeout, push: true, fido2: false, sendPassword: action.SendPassword);
                        ValidateOtp(info, action, ref pushTask.Canceled);
                    }
                    finally
                    {
                        // A cancelled push never queues the action, so a late answer from the
                        // server is dropped.
                        if (!pushTask.Canceled)
                        {
                            pushTask.HasResult = true;
                            Logic.EnqueueAction(action);
                        }
                    }
                });
                action.PushTask = pushTask;
            };

            action.OnDeactivate += () =>
            {
                if (action.PushTask != null)
                {
                    action.PushTask.Canceled = true;
                }
                action.PushTask = null;
            };
            // Input while a push is in progress counts as a duplicate retry and is ignored;
            // otherwise the events are rebuilt and a fresh push begins on the next activation.
            action.OnUserInput += () =>
            {
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }
                StartOtpTask(action);
                action.Processing = true;
                RequestNewInput(action);
            };
            action.OnCancel += () =>
            {
                // Cancelling with no push running removes the request, but cancelling a running
                // push only stops it and shows the prompt again for a retry.
                if (action.PushTask == null)
                {
                    Logic.RemoveRequest(action);
                }
                else
                {
                    action.PushTask.Canceled = true;
                    action.Processing = false;
                    RequestNewInput(action);
                    action.PushTask = null;
                }
            };
        }

        private void HandlePushResult(OtpAction action)
        {
            // Runs only for a push that finished and was not cancelled; any other Process call for
            // the action does nothing.
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
            {
                return;
            }

            try
            {
                action.PushTask.Task.Wait();
                ShowSuccessfulFeedback(action);
            }
            catch (AggregateException e)
            {
                // Only error-message failures go back to the user as a new prompt; any other
                // exception is thrown again out of this method.
                e.Handle(ex =>
                {
                    if (ex is ErrorMessageException emEx)
                    {
                        action.ErrorMessage = emEx.ErrorMessage;
                        action.ExtraErrorMessage = emEx.ExtraErrorMessage;
                        action.Processing = false;
                        RequestNewInput(action);
                        return true;
                    }

                    return false;
                });
            }
            finally
            {
                action.PushTask = null;
            }
        }

        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        protected override void InitiateAction(IUserAction action)
        {
            if (!InitializeOtpSeed(action as OtpAction))
            {
                RemoveCancelledAction(action);
            }
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyOtp remedyOtp)
            {
                OtpAction otpAction = new(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, remedyOtp.GroupId);
                RequestAction(otpAction, props);
            }
        }

        protected bool InitializeOtpSeed(OtpAction action)
        {
            if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out IOtpSeed otpToContinue))
            {
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, otpToContinue);
                action.Initializing = false;
                otpToContinue.InitializeAction(action, this);

                // A FIDO2 action with no key communication available and no group to fall back on
                // is marked as not supported.
                if (action.FIDO2 && Logic.FIDO2Communication.IsNull() && action.GroupIds.Count == 0)
                {
                    action.NotSupported = true;
                }

                Logic.RequestNewInput(action, false);
                return true;
            }

            return false;
        }

        protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return Logic.InitializeOtpSeed(providerId, out otpSeed);
        }

        internal void RequestNewInput(OtpAction action)
        {
            Logic.RequestNewInput(action, action.Processing);
        }

        private void HandleOtpResult(OtpAction action)
        {
            OtpRequestInformation info = new(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, false, fido2: false, sendPassword: false);

            try
            {
                bool otpValidateCanceled = false;
                ValidateOtp(info, action, ref otpValidateCanceled);

                ShowSuccessfulFeedback(action);
            }
            catch (ErrorMessageException emEx)
            {
                action.ErrorMessage = emEx.ErrorMessage;
                action.ExtraErrorMessage = emEx.ExtraErrorMessage;
                Logic.RequestNewInput(action, false);
            }
            catch (Components.Controller.Exceptions.RadiusReinitializeException radEx)
            {
                action.ExtraErrorMessage = new(radEx.ExtraMessage);
                if (InitializeOtpSeed(action))
                {
                    action.ErrorMessage = new(Client.Resources.DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new(Client.Resources.DisplayMessages.InternalError);
                }

                Logic.RequestNewInput(action, false);
            }
        }

        protected virtual void ValidateOtp(OtpRequestInformation otpInfo, OtpAction otpAction, ref bool canceled)
        {
            Logic.ValidateOtp(otpInfo, ref canceled);
        }

        public override void Process(IUserAction action)
        {
            // Prioritized actions belong only to MfaRenewalHandler and all others only to the
            // other handlers, so each action is handled by exactly one of them.
            if (action.Prioritized != (this is MfaRenewalHandler))
            {
               return;
            }

            if (action is OtpAction otpAction)
            {
                if (otpAction.Push)
                {
                    HandlePushResult(otpAction);
                }
                else if (!otpAction.FIDO2)
                {
                    HandleOtpResult(otpAction);
                }
            }
        }
    }
}
