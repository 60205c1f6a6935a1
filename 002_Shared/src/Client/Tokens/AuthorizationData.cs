using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    public partial class AuthorizationData
    {
        /// <summary>
        /// Authorization result; the list references are shared with the caller.
        /// </summary>
        public List<EntitlementToken> Tokens { get; }
        public List<SiteEntitlements> SiteEntitlements { get; }
        public List<RingfenceRuleContract> RingfenceRules { get; }
        public bool TamperProofing { get; }
        public string ClientUpdateUrl { get; }
        public string ProxyAutoConfigUrl { get; }
        public bool ProxyAutoConfigPersist { get; }
        public string TrustedNetworkCheckDnsSuffix { get; }
        public string MessageOfTheDay { get; }
        public ClaimsToken ClaimsToken { get; }
        public ControllerDefinedClientSettings ClientSettings { get; }
        public List<DnsSettingsContract> DnsSettings { get; }

        public AuthorizationData(
            List<EntitlementToken> tokens, 
            List<SiteEntitlements> siteEntitlements,
            List<RingfenceRuleContract> ringfenceRules,
            bool tamperProofing,
            string clientUpdateUrl,
            string proxyAutoConfigUrl,
            bool proxyAutoConfigPersist,
            string trustedNetworkCheckDnsSuffix, 
            string messageOfTheDay,
            ClaimsToken claimsToken,
            ControllerDefinedClientSettings clientSettings,
            List<DnsSettingsContract> dnsSettings)
        {
            Tokens = tokens;
            SiteEntitlements = siteEntitlements;
            RingfenceRules = ringfenceRules;
            TamperProofing = tamperProofing;
            ClientUpdateUrl = clientUpdateUrl;
            ProxyAutoConfigUrl = proxyAutoConfigUrl;
            ProxyAutoConfigPersist = proxyAutoConfigPersist;
            TrustedNetworkCheckDnsSuffix = trustedNetworkCheckDnsSuffix;
            MessageOfTheDay = messageOfTheDay;
            ClaimsToken = claimsToken;
            ClientSettings = clientSettings;
            DnsSettings = dnsSettings;
        }

        /// <summary>
        /// Leaves out the tokens and the claims token, so the log shows settings but not
        /// credentials.
        /// </summary>
        public override string ToString()
        {
            // ToArrayString is called on RingfenceRules, so whether a null list is handled depends
            // on that extension.
            return $"RingfenceRules: {RingfenceRules.ToArrayString()}, TamperProofing: {TamperProofing}, " +
                   $"ClientUpdateUrl: {ClientUpdateUrl}, ProxyAutoConfigUrl: {ProxyAutoConfigUrl}, " +
                   $"TrustedNetworkCheckDnsSuffix: {TrustedNetworkCheckDnsSuffix}, MessageOfTheDay: {MessageOfTheDay}";
        }

        /// <summary>
        /// Compares the Tokens list by reference, so two instances holding the same content in
        /// separate lists are not equal.
        /// </summary>
        public static bool operator ==(AuthorizationData a, AuthorizationData b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

            return a.Tokens == b.Tokens;
        }

        public static bool operator !=(AuthorizationData a, AuthorizationData b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Calls Equals(object) on itself again, because no typed overload is declared in this
        /// part; see the other parts of the partial class.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((AuthorizationData) obj);
        }

        /// <summary>
        /// Hashes the list reference, which matches the reference comparison done by ==.
        /// </summary>
        public override int GetHashCode()
        {
            return Tokens == null ? 0 : Tokens.GetHashCode();
        }

    }
}
