using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Wire form of the configuration for protected sites. The JSON key names come from the DataMember
/// attributes, so renaming a field is safe but changing a Name breaks the exchange.
/// </summary>
[DataContract]
public class SiteConfig {
    /// <summary>
    /// Excluded from ToString, which prints only an asterisk for it, so the certificate bundle
    /// never reaches log text.
    /// </summary>
    [DataMember(Name = "clientp12")]
    public string ClientCertificateP12;

    [DataMember(Name = "cacert")] public string CaCert;

    /// <summary>
    /// Readonly and set only in the constructor. Deserialization still fills it, because
    /// DataContract serialization writes fields without calling a constructor.
    /// </summary>
    [DataMember(Name = "sites")] public readonly List<Site> Sites;
    [DataMember(Name = "id")] public readonly string Id;

    [DataMember(Name = "dns-servers")] public List<string> DnsServers;

    [DataMember(Name = "dns-search-domains")]
    public List<string> DnsSearchDomains;

    [DataMember(Name = "policy-dns-domains")]
    public List<string> PolicyDnsDomains;

    [DataMember(Name = "controllers")] public List<string> Controllers;

    [DataMember(Name = "block-local-dns")] public bool BlockLocalDnsRequests;

    [DataMember(Name = "enforce-windows-network-profile-as-domain")]
    public bool EnforceWindowsNetworkProfileAsDomain;


    [DataMember(Name = "ringfence-rules")] public List<RingfenceContract> RingfenceRules;

    [DataMember(Name = "verify-firewall")] public bool VerifyFirewall;

    [DataMember(Name = "verify-routes")] public bool VerifyRoutes;

    [DataMember(Name = "verify-autoconfig-url")]
    public bool VerifyAutoConfigUrl;

    /// <summary>
    /// With EmitDefaultValue false, a false value is left out of the output entirely rather than
    /// written as false.
    /// </summary>
    [DataMember(Name = "background", EmitDefaultValue = false)]
    public bool Background = false;

    [DataMember(Name = "proxy-autoconfig-url")]
    public string ProxyAutoConfigUrl;

    [DataMember(Name = "proxy-autoconfig-persist", EmitDefaultValue = false)]
    public bool ProxyAutoConfigUrlPersist;

    [DataMember(Name = "override-src-ip")]
    public string OverrideSrcIp;

    /// <summary>
    /// Delegates to the other constructor, so a config built in code starts with an empty site
    /// list, "staticid" and empty strings and lists.
    /// </summary>
    public SiteConfig() : this(new List<Site>()) { }

    /// <summary>
    /// The list passed in is stored by reference, not copied, so later changes to it show up in
    /// Sites. PolicyDnsDomains and RingfenceRules stay null here.
    /// </summary>
    public SiteConfig(List<Site> vpns) {
        Id = "staticid";
        ClientCertificateP12 = "";
        CaCert = "";
        Sites = vpns;
        DnsServers = new List<string>();
        DnsSearchDomains = new List<string>();
        Controllers = new List<string>();
    }

    public override string ToString() {
        // PolicyDnsDomains is interpolated directly, so it prints the list type name rather than
        // its items.
        return $"ClientCertificateP12: *, CaCert: {CaCert}, Sites: {Sites.ToArrayString()}, " +
               $"Id: {Id}, DnsServers: {DnsServers.ToArrayString()}, " +
               $"DnsSearchDomains: {DnsSearchDomains.ToArrayString()}, PolicyDnsDomains: {PolicyDnsDomains}, " +
               $"Controllers: {Controllers.ToArrayString()}, " +
               $"BlockLocalDnsRequests: {BlockLocalDnsRequests}, RingfenceRules: {RingfenceRules.ToArrayString()}, " +
               $"VerifyFirewall: {VerifyFirewall}, " +
               $"VerifyRoutes: {VerifyRoutes} VerifyAutoConfigUrl: {VerifyAutoConfigUrl}";
    }

    #region Operator overrides

    /// <summary>
    /// A reference check comes first so two nulls compare equal. After that, a null on only one
    /// side yields false before Equals is called.
    /// </summary>
    public static bool operator ==(SiteConfig a, SiteConfig b) {
        if (ReferenceEquals(a, b)) {
            return true;
        }

        if (a is null || b is null) {
            return false;
        }

        return a.Equals(b);
    }

    public static bool operator !=(SiteConfig a, SiteConfig b) {
        return !(a == b);
    }

    /// <summary>
    /// Lists are compared item by item in order, so the same servers in a different order count as
    /// different. RingfenceRules uses object.Equals, which for lists means reference equality.
    /// Background, the proxy fields and OverrideSrcIp take no part. The call dereferences the lists
    /// on both sides, so a deserialized config with a missing list throws here.
    /// </summary>
    protected bool Equals(SiteConfig other) {
        return BlockLocalDnsRequests.Equals(other.BlockLocalDnsRequests) &&
               Equals(RingfenceRules, other.RingfenceRules) &&
               ClientCertificateP12 == other.ClientCertificateP12 && CaCert == other.CaCert &&
               Sites.SequenceEqual(other.Sites) && Id == other.Id && DnsServers.SequenceEqual(other.DnsServers) &&
               DnsSearchDomains.SequenceEqual(other.DnsSearchDomains) &&
               Controllers.SequenceEqual(other.Controllers) && VerifyFirewall.Equals(other.VerifyFirewall) &&
               VerifyRoutes.Equals(other.VerifyRoutes) && VerifyAutoConfigUrl.Equals(other.VerifyAutoConfigUrl);
    }

    public override bool Equals(object obj) {
        if (obj is null) {
            return false;
        }

        if (ReferenceEquals(this, obj)) {
            return true;
        }

        // Requires the exact same runtime type, so a subclass instance never equals a base
        // instance.
        return obj.GetType() == GetType() && Equals((SiteConfig)obj);
    }

    /// <summary>
    /// Unchecked lets the multiply-and-xor overflow wrap instead of throwing. Lists compared by
    /// content add only their item count; RingfenceRules adds its reference hash.
    /// </summary>
    public override int GetHashCode() {
        unchecked {
            var hashCode = ClientCertificateP12 != null ? ClientCertificateP12.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ (CaCert != null ? CaCert.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Sites != null ? Sites.Count : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (DnsServers != null ? DnsServers.Count : 0);
            hashCode = (hashCode * 397) ^ (DnsSearchDomains != null ? DnsSearchDomains.Count : 0);
            hashCode = (hashCode * 397) ^ (Controllers != null ? Controllers.Count : 0);
            hashCode = (hashCode * 397) ^ BlockLocalDnsRequests.GetHashCode();
            hashCode = (hashCode * 397) ^ (RingfenceRules != null ? RingfenceRules.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ VerifyFirewall.GetHashCode();
            hashCode = (hashCode * 397) ^ VerifyRoutes.GetHashCode();
            hashCode = (hashCode * 397) ^ VerifyAutoConfigUrl.GetHashCode();
            return hashCode;
        }
    }
    #endregion
}
