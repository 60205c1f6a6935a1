using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One site the user may reach, with its gateways, routing and entitlement token.
/// </summary>
[DataContract]
public class SiteInfoContract
{
    [DataMember(Name = "tokenVersion")]
    public int TokenVersion { get; set; }

    [DataMember(Name = "apiVersion")]
    public int ApiVersion { get; set; }

    [DataMember(Name = "id")]
    public string SiteId { get; set; }

    [DataMember(Name = "name")]
    public string SiteName { get; set; }

    [DataMember(Name = "shortName")]
    public string ShortName { get; set; }

    [DataMember(Name = "description")]
    public string Description { get; set; }

    [DataMember(Name = "spaKeyName")]
    public string SpaKeyName { get; set; }

    /// <summary>
    /// SpaKey and EntitlementToken are held as received and never checked here.
    /// </summary>
    [DataMember(Name = "spaKey")]
    public string SpaKey { get; set; }

    [DataMember(Name = "vpnProtocol")]
    public string VpnProtocol { get; set; }

    [DataMember(Name = "gateways")]
    public List<GatewayContract> Gateways { get; set; }

    [DataMember(Name = "routing")]
    public RoutingContract Routing { get; set; }

    [DataMember(Name = "entitlementToken")]
    public string EntitlementToken { get; set; }
}
