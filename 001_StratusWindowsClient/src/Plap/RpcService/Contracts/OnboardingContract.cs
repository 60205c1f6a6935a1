using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts
{
    /// <summary>
    /// Wire contract holding only the onboarding secret.
    /// </summary>
    [DataContract]
    public class OnboardingContract
    {
        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }
    }
}
