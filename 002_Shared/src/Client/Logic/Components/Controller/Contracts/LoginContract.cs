using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Sign-in request; only ProviderName, DeviceId and Platform are always sent.
/// </summary>
[DataContract]
public class LoginContract
{
    [DataMember(Name = "providerName")]
    public string ProviderName { get; set; }

    [DataMember(Name = "username", EmitDefaultValue = false)]
    public string Username { get; set; }

    [DataMember(Name = "password", EmitDefaultValue = false)]
    public string Password { get; set; }

    [DataMember(Name = "deviceId")]
    public string DeviceId { get; set; }

    [DataMember(Name = "hostname", EmitDefaultValue = false)]
    public string Hostname { get; set; }

    [DataMember(Name = "platform")]
    public string Platform { get; set; }

    [DataMember(Name = "samlResponse", EmitDefaultValue = false)]
    public string SAMLResponse { get; set; }

    [DataMember(Name = "onBoardingCookie", EmitDefaultValue = false)]
    public string OnBoardingCookie { get; set; }

    [DataMember(Name = "otp", EmitDefaultValue = false)]
    public OnBoardingOtp Otp { get; set; }

    [DataMember(Name = "signedData", EmitDefaultValue = false)]
    public SignedData SignedData { get; set; }

    [DataMember(Name = "idToken", EmitDefaultValue = false)]
    public string IdToken { get; set; }

    [DataMember(Name = "accessToken", EmitDefaultValue = false)]
    public string AccessToken { get; set; }

    /// <summary>
    /// Leaves out the password, tokens, cookie and one-time code.
    /// </summary>
    public override string ToString()
    {
        return $"ProviderName: {ProviderName}, Username: {Username}, DeviceId: {DeviceId}, Platform: {Platform}";
    }
}
