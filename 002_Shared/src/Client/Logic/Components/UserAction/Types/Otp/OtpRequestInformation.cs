using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Carries one one-time-password submission with its remedy context, RADIUS state, timeout and
    /// the push, hardware-key and send-password flags.
    /// </summary>
    public struct OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; }
        public string Otp { get; set; }
        public string State { get; }
        public int Timeout { get; }
        public bool Push { get; }
        public bool FIDO2 { get; }
        public bool SendPassword { get; }

        public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout, bool push, bool fido2, bool sendPassword)
        {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            Timeout = timeout;
            Push = push;
            FIDO2 = fido2;
            SendPassword = sendPassword;
        }

        /// <summary>
        /// Leaves out Otp, so the entered password never reaches a log through this string.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(RemedyProperties)}: '{RemedyProperties}', {nameof(State)}: '{State}', {nameof(Timeout)}: '{Timeout}'";
        }
    }
}
