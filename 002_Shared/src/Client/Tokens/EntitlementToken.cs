namespace Shared.Client.Tokens
{
    /// <summary>
    /// Bundles a raw entitlement token with its decoded details, site and entitlements.
    /// </summary>
    public class EntitlementToken
    {
        public EntitlementToken(string rawToken, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
        {
            Raw = rawToken;
            TokenInfo = tokenInfo;
            SiteInfo = siteInfo;
            SiteEntitlements = siteEntitlements;
        }

        public string Raw { get; }

        public EntitlementTokenInfo TokenInfo { get; }

        public SiteInfo SiteInfo { get; }
        
        public SiteEntitlements SiteEntitlements { get; }

        /// <summary>
        /// Leaves out Raw, so logs never include the token string itself.
        /// </summary>
        public override string ToString()
        {
            return $"TokenInfo: {TokenInfo}, SiteInfo: {SiteInfo}, SiteEntitlements: {SiteEntitlements}";
        }
    }
}
