using System;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Renews MFA, reusing the last entered OTP once before prompting the user again.
    /// </summary>
    public class MfaRenewalHandler : OtpRemedyHandler
    {
        private IOtpSeed _renewalOtpSeed;
        private Action<PostAuthenticationResponse> _renewalDone;
        private Action _needNewCredentials;
        private string _cachedOtp;

        public MfaRenewalHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RenewalMfaConsumable consumable)
            {
                // Stored before the cached attempt, because TryValidateCachedOtp reports through
                // it.
                _renewalDone = consumable.Done;
                // If we've got a cached OTP and the user used the OTP method (not FIDO), then use the cached OTP
                if (_cachedOtp != null && _renewalOtpSeed != null && !(_renewalOtpSeed is PushOtp))
                {
                    Log.Info("Reusing cached OTP.");
                    if (TryValidateCachedOtp())
                    {
                        CleanUp();
                        return;
                    }
                }
                // Set only on the prompt path; the cached path never needs it.
                _needNewCredentials = consumable.NeedNewCredentials;
                OtpAction userAction = new OtpAction("mfa-renewal", consumable.Message, new RemedyProperties(null, Guid.Empty), null)
                {
                    ShowFullscreen = true,
                    Prioritized = true
                };

                this.RequestAction(userAction, props);
            }
        }

        protected override void InitiateAction(IUserAction action)
        {
            if (!InitializeOtpSeed(action as OtpAction))
            {
                this.Logic.LogoutOnInitializeFailed();
            }
        }

        protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            var success = this.Logic.InitializeOnBoardingOtpSeed(out otpSeed);
            // Remembered so a later renewal can test whether the cached OTP still applies.
            _renewalOtpSeed = otpSeed;
            return success;
        }

        /// <summary>
        /// Try to use the user's cached OTP to validate.
        /// If accepted, set the login response and return true.
        /// </summary>
        private bool TryValidateCachedOtp()
        {
            // Any exception means the cached OTP was rejected and the user is prompted. A cancel
            // still counts as success, so no prompt follows.
            try
            {
                bool canceled = false;
                var response = this.Logic.ValidateOnBoardingOtp(_renewalOtpSeed, _cachedOtp, ref canceled);
                if (!canceled)
                {
                    _renewalDone(response);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info($"Cached OTP was not accepted. Prompting the user again. Reason: {e.Message}");
                return false;
            }
        }

        protected override void ValidateOtp(OtpRequestInformation otpInfo, OtpAction otpAction, ref bool canceled)
        {
            try
            {
                // Cache OTP
                _cachedOtp = otpInfo.Otp;
                var response = this.Logic.ValidateOnBoardingOtp(_renewalOtpSeed, otpInfo.Otp, ref canceled);
                if (canceled)
                {
                    return;
                }
                _renewalDone(response);
            }
            catch (OnBoardingLoginException ex)
            {
                // A failure after cancel is ignored; otherwise fresh credentials are requested and
                // the prompt is withdrawn.
                if (!canceled)
                {
                    _needNewCredentials();
                    this.RemoveCancelledAction(otpAction);
                }
                // State is kept after a failure, so CleanUp runs only on success or cancel.
                return;
            }
            CleanUp();
        }

        /// <summary>
        /// Clears the cached OTP and seed, so the next renewal prompts the user.
        /// </summary>
        private void CleanUp()
        {
            _renewalOtpSeed = null;
            _renewalDone = null;
            _needNewCredentials = null;
            _cachedOtp = null;
        }
    }
}
