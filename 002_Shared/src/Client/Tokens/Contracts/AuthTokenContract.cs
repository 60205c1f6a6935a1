using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// Parameters of the gateway's "login" and "update-tokens" calls and the body of the
    /// controller's entitlement request; a token left null is not sent.
    /// </summary>
    [DataContract]
    public class AuthTokenContract
    {
        [DataMember(Name = "claimsToken", EmitDefaultValue = false)]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "untrustedClaimsToken", EmitDefaultValue = false)]
        public string UntrustedClaimsToken { get; set; }

        [DataMember(Name = "entitlementToken", EmitDefaultValue = false)]
        public string EntitlementToken { get; set; }

        [DataMember(Name = "version", EmitDefaultValue = false)]
        public int Version { get; set; }
    }
}
