using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Holds the results of login; only ClaimsToken can be replaced after construction.
    /// </summary>
    public class AuthenticationData
    {
        public ClaimsToken ClaimsToken { get; set; }
        /// <summary>
        /// The lists are stored as passed in, not copied, and may be null if a caller passes null.
        /// </summary>
        public List<OnDemandClaimContract> OnDemandClaims { get; }
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
        public string OnBoardingCookie { get; }
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }
        public bool EnforceWindowsNetworkProfileAsDomain { get; }
        public PasswordWarningContract PasswordWarning { get; }
        /// <summary>
        /// The unit is minutes, as the name states; nothing here checks the range.
        /// </summary>
        public int InactivityTimeoutMinutes { get; }

        public AuthenticationData(
            ClaimsToken claimsToken, 
            List<OnDemandClaimContract> onDemandClaims, 
            List<DeviceScriptChecksumContract> deviceScriptChecksums, 
            string onBoardingCookie,
            List<string> dnsServers, 
            List<string> dnsSearchDomains, 
            bool blockLocalDnsRequests,
            bool enforceWindowsNetworkProfileAsDomain,
            PasswordWarningContract passwordWarning,
            int inactivityTimeoutMinutes)
        {
            ClaimsToken = claimsToken;
            OnDemandClaims = onDemandClaims;
            DeviceScriptChecksums = deviceScriptChecksums;
            OnBoardingCookie = onBoardingCookie;
            DnsServers = dnsServers;
            DnsSearchDomains = dnsSearchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
            EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
            PasswordWarning = passwordWarning;
            InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        }
    }
}
