using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Carries the extra onboarding details the server returns alongside the base id and message.
    /// </summary>
    public class OnBoardingRestErrorContract : RestErrorContract
    {
        [DataMember(Name = "otpRequired")]
        public bool OtpRequired { get; set; }

        [DataMember(Name = "otpMessage")]
        public string OtpMessage { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }
    }
}
