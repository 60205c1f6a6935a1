using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        /// <summary>
        /// Missing route lists become empty lists; gateways are not null-checked, so a token
        /// without gateways throws here.
        /// </summary>
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            string name = entitlementToken.SiteInfo.Name;
            string shortName = entitlementToken.SiteInfo.ShortName;
            var routes = entitlementToken.SiteInfo.Routes ?? new System.Collections.Generic.List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new System.Collections.Generic.List<string>();
            string allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            string allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;

            // The protocol name is lowercased, e.g. an enum value Udp becomes "udp".
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => { return new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight); }).ToList();
            return new Site(name, shortName, allocatedIpv4, allocatedIpv6, gateways, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
