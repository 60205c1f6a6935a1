using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class SecretOtp : IOtpSeed
    {
        private readonly string _secret;
        private readonly string _barcode;
        private readonly string _otpAuthUrl;
        private readonly string _inputType;

        public SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType)
        {
            _secret = secret;
            _barcode = barcode;
            _otpAuthUrl = otpAuthUrl;
            _inputType = inputType;
        }

        /// <summary>
        /// Does not call RequestNewInput; the caller has to add the action to the pending list
        /// itself.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpUrl = _otpAuthUrl;
            action.InputType = _inputType;
        }

        /// <summary>
        /// Without a secret, onboarding keeps its current values instead of being cleared.
        /// </summary>
        public void DefaultActionData(OnBoardingOtpAction action)
        {
            if (!string.IsNullOrEmpty(_secret))
            {
                action.Secret = _secret;
                action.Barcode = _barcode;
                action.OtpAuthUrl = _otpAuthUrl;
                action.InputType = _inputType;
            }
        }
    }
}
