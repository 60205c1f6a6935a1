using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One protected site as the site config hands it to the VPN driver, built from a site's
    /// entitlement token. Not the UI's Shared.Client.Vpn.Site.
    /// </summary>
    [DataContract]
    public class Site
    {
        [DataMember(Name = "id")]
        public string Id { get; }

        [DataMember(Name = "short-name")]
        public string ShortName { get; }

        [DataMember(Name = "ipv4", EmitDefaultValue = false)]
        public string AllocatedIpv4 { get; }

        [DataMember(Name = "ipv6", EmitDefaultValue = false)]
        public string AllocatedIpv6 { get; }

        [DataMember(Name = "gateways")]
        public List<Gateway.Types.Gateway> Gateways { get; }

        [DataMember(Name = "entitlement-based-routing")]
        public bool EntitlementBasedRouting { get; }

        [DataMember(Name = "routes")]
        public List<string> Routes { get; }

        [DataMember(Name = "excluded-routes")]
        public List<string> ExcludedRoutes { get; }

        [DataMember(Name = "spa")]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        public Site(string name, string shortName, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways,
            bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Id = name;
            ShortName = shortName;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        /// <summary>
        /// The SPA key is left out, so it never reaches the log.
        /// </summary>
        public override string ToString()
        {
            return $"Id: {Id}, ShortName: {ShortName}, Ipv4: {AllocatedIpv4}, Ipv6: {AllocatedIpv6}, Gateways: {Gateways.ToArrayString()}, " +
                   $"EntitlementBasedRouting: {EntitlementBasedRouting}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, " +
                   $"Spa: {SpaConfigWithMode?.Mode} {SpaConfigWithMode?.Name}";
        }

        /// <summary>
        /// Lists are compared item by item in order, as SiteConfig compares its site list.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Site other && Id == other.Id && ShortName == other.ShortName &&
                   AllocatedIpv4 == other.AllocatedIpv4 && AllocatedIpv6 == other.AllocatedIpv6 &&
                   EntitlementBasedRouting == other.EntitlementBasedRouting && Equals(SpaConfigWithMode, other.SpaConfigWithMode) &&
                   Gateways.SequenceEqual(other.Gateways) && Routes.SequenceEqual(other.Routes) && ExcludedRoutes.SequenceEqual(other.ExcludedRoutes);
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }
    }
}
