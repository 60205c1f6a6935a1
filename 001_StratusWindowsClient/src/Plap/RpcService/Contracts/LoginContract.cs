using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts
{
    /// <summary>
    /// Data contract returned to the logon screen; the member names are the wire keys, so renaming
    /// them breaks the client.
    /// </summary>
    [DataContract]
    public class LoginContract
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "waitingMessage")]
        public string WaitingMessage { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }
        
        /// <summary>
        /// Bitmap converted from the barcode; left null when the action has no barcode.
        /// </summary>
        [DataMember(Name = "onboardingImage")]
        public string OnboardingImage { get; set; }
        
        [DataMember(Name = "onboardingMessage")]
        public string OnboardingMessage { get; set; }
    }
}
