using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Site details taken from a token. The struct holds references to its lists, so copies share
    /// and see each other's changes.
    /// </summary>
    public struct SiteInfo
    {
        public string Name { get; }
        public string ShortName { get; }
        public string Description { get; }
        public string Id { get; }
        public int TokenVersion { get; }
        public int ApiVersion { get; }
        public List<string> Routes { get; }
        public List<string> ExcludedRoutes { get; }
        public List<GatewayInfo> Gateways { get; }
        /// <summary>
        /// SpaKey is left out of ToString so that the key never reaches logs.
        /// </summary>
        public string SpaKeyName { get; }
        public string SpaKey { get; }
        public bool EntitlementBasedRouting { get; }

        public SiteInfo(string name, string shortName, string description, string id,
            int tokenVersion, int apiVersion, List<string> routes, List<string> excludedRoutes,
            List<GatewayInfo> gateways, string spaKeyName, string spaKey, bool entitlementBasedRouting)
        {
            Name = name;
            ShortName = shortName;
            Description = description;
            Id = id;
            TokenVersion = tokenVersion;
            ApiVersion = apiVersion;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            Gateways = gateways;
            SpaKeyName = spaKeyName;
            SpaKey = spaKey;
            EntitlementBasedRouting = entitlementBasedRouting;
        }

        /// <summary>
        /// Calls ToArrayString on both route lists, so whether a null list is handled depends on
        /// that extension.
        /// </summary>
        public override string ToString()
        {
            return
                $"Name: {Name}, Id: {Id}, TokenVersion: {TokenVersion}, ApiVersion: {ApiVersion}, " +
                $"Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, " +
                $"EntitlementBasedRouting: {EntitlementBasedRouting}";
        }
    }
}
