using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Issued and Expires are kept as the strings received; nothing here parses them.
/// </summary>
[DataContract]
public class EntitlementTokenContract
{
    [DataMember(Name = "tokenId")]
    public string TokenId { get; set; }

    [DataMember(Name = "issued")]
    public string Issued { get; set; }

    [DataMember(Name = "expires")]
    public string Expires { get; set; }

    [DataMember(Name = "claimsTokenId")]
    public string ClaimsTokenId { get; set; }

    [DataMember(Name = "allocatedIp")]
    public AllocatedIpContract AllocatedIp { get; set; }

    [DataMember(Name = "gatewayIds")]
    public List<string> GatewayIds { get; set; }

    [DataMember(Name = "entitlements")]
    public List<EntitlementContract> Entitlements { get; set; }

    [DataMember(Name = "entitlementScripts")]
    public string EntitlementScripts { get; set; }
}
