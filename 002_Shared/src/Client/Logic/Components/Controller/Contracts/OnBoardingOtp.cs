using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One-time code for on-boarding, sent with its state value.
/// </summary>
[DataContract]
public class OnBoardingOtp
{
    [DataMember(Name = "otp")]
    public string Otp { get; set; }

    [DataMember(Name = "state")]
    public string State { get; set; }
}
