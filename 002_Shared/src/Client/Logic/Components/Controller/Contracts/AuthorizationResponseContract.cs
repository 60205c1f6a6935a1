using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Reply listing the sites, firewall rules and client settings the user may access.
/// </summary>
[DataContract]
public class AuthorizationResponseContract
{
    [DataMember(Name = "sites")]
    public List<SiteInfoContract> Sites { get; set; }

    [DataMember(Name = "clientUpdateUrl")]
    public string ClientUpdateUrl { get; set; }

    [DataMember(Name = "proxyAutoConfig")]
    public ProxyAutoConfig ProxyAutoConfig { get; set; }

    [DataMember(Name = "trustedNetworkCheck")]
    public TrustedNetworkCheck TrustedNetworkCheck { get; set; }

    [DataMember(Name = "messageOfTheDay")]
    public string MessageOfTheDay { get; set; }

    [DataMember(Name = "claimsToken")]
    public string ClaimsToken { get; set; }

    /// <summary>
    /// Starts as an empty list so ToString and readers get an empty list when the reply omits the
    /// field.
    /// </summary>
    [DataMember(Name = "ringfenceRules")]
    public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();

    /// <summary>
    /// Defaults to true and stays true when the field is missing and the deserializer runs
    /// constructors and initializers.
    /// </summary>
    [DataMember(Name = "tamperProofing")]
    public bool TamperProofing { get; set; } = true;

    [DataMember(Name = "clientSettings")]
    public ClientSettingsContract ClientSettings { get; set; }

    [DataMember(Name = "dnsSettings")]
    public List<DnsSettingsContract> DnsSettings { get; set; }

    /// <summary>
    /// Sites must not be null when this is called; the proxy and trusted network parts are
    /// null-checked.
    /// </summary>
    public override string ToString()
    {
        return $"Sites: {Sites.ToArrayString()}, RingfenceRules: {RingfenceRules.ToArrayString()}, " +
               $"TamperProofing: {TamperProofing}, ClientUpdateUrl: {ClientUpdateUrl}, " +
               $"ProxyAutoConfigUrl: {ProxyAutoConfig?.Url}, ProxyAutoConfigPersist: {ProxyAutoConfig?.Persist}," +
               $"TrustedNetworkCheck {TrustedNetworkCheck?.DnsSuffix}, MessageOfTheDay: {MessageOfTheDay}";
    }
}
