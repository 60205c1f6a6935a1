using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Carries the one-time-password seed data to show the user. InputType alone stays settable
    /// after construction.
    /// </summary>
    public class OtpSeedInformationAction : SystemInformationAction
    {
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl, string inputType) : base(message)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
            InputType = inputType;
        }

        public string Secret { get; }

        public string Barcode { get; }

        public string OtpAuthUrl { get; }

        public string InputType { get; set; }
    }
}
