using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Enrolment of a second factor; the fields mirror OtpAction.
    /// </summary>
    public class OnBoardingOtpAction : OnboardingLoginAction
    {
        public string Message { get; set; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpAuthUrl { get; set; }

        public string InputType { get; set; }

        public bool Push { get; set; }

        public bool FIDO2 { get; set; }

        public bool FIDO2PinRequired { get; set; }

        public bool WaitingPush { get; set; }

        public ErrorMessage ExtraErrorMessage { get; set; }

        public string Otp { get; set; }

        public string Fido2Pin { get; set; }
    }
}
