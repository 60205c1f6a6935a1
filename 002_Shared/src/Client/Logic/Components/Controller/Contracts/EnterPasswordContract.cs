using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

[DataContract]
public class EnterPasswordContract
{
    /// <summary>
    /// Members with EmitDefaultValue false are left out when null, so only the one credential in
    /// use is sent.
    /// </summary>
    [DataMember(Name = "samlResponse", EmitDefaultValue = false)]
    public string SamlResponse { get; set; }

    [DataMember(Name = "idToken", EmitDefaultValue = false)]
    public string IdToken { get; set; }

    [DataMember(Name = "password", EmitDefaultValue = false)]
    public string Password { get; set; }

    [DataMember(Name = "signedData", EmitDefaultValue = false)]
    public SignedData SignedData { get; set; }

    /// <summary>
    /// Sent even when null, since EmitDefaultValue is not turned off here.
    /// </summary>
    [DataMember(Name = "claimSuffix")]
    public string ClaimSuffix { get; set; }

    [DataMember(Name = "providerId", EmitDefaultValue = false)]
    public string ProviderId { get; set; }

    /// <summary>
    /// Leaves out passwords, tokens and signed data.
    /// </summary>
    public override string ToString()
    {
        return "ClaimSuffix: " + ClaimSuffix + ", ProviderId: " + ProviderId;
    }
}
