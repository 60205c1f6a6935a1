using System;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using SiteEntitlements = Shared.Client.Tokens.SiteEntitlements;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Holds session state for two listeners. OnSessionDetailsUpdated serves SessionDetails, Sites
    /// and SiteEntitlements. OnSendWebStatus serves WebStatus.
    /// </summary>
    public class SessionDetailsHandler
    {
        public delegate void SessionDetailsUpdated();

        public event SessionDetailsUpdated? OnSessionDetailsUpdated;
        public SessionDetailsContract SessionDetails { get; private set; } = new();
        public List<Site> Sites { get; private set; } = new();
        public List<SiteEntitlements> SiteEntitlements { get; private set; } = new();
        public WebStatusContract WebStatus { get; private set; } = new();

        public event Action? OnSendWebStatus;

        public void OnNewVpnStatus(bool connected, string? ipv4, string? ipv6)
        {
            SessionDetails.Connected = connected;
            SessionDetails.Ip4 = ipv4;
            SessionDetails.Ip6 = ipv6;
            OnSessionDetailsUpdated?.Invoke();
        }

        /**
         * This is used to tell the GUI that a specific distinguished name is logged in.
         */
        public void OnNewClaimsToken(AuthenticationData? authenticationData)
        {
            // A null argument means logged out. Username, distinguished name and DNS values are
            // cleared, and BlockLocalDnsRequests falls back to false.
            SessionDetails.Username = authenticationData?.ClaimsToken.Info.Username;
            OnSessionDetailsUpdated?.Invoke();


            // WebStatus is rebuilt after the session event, and it is announced through its own
            // event.
            WebStatus.DistinguishedName = authenticationData?.ClaimsToken.Info.DistinguishedName;
            WebStatus.LoggedIn = authenticationData != null;
            WebStatus.DnsServers = authenticationData?.DnsServers;
            WebStatus.DnsSearchDomains = authenticationData?.DnsSearchDomains;
            WebStatus.BlockLocalDnsRequests = authenticationData?.BlockLocalDnsRequests ?? false;
            OnSendWebStatus?.Invoke();
        }

        public void OnClaimsTokenExpired()
        {
            // Only LoggedIn changes here. The distinguished name and DNS values from the last
            // token are kept.
            WebStatus.LoggedIn = false;
            OnSendWebStatus?.Invoke();
        }

        public void OnNewEntitlementTokens(AuthorizationData authorizationData)
        {
            // Ringfencing counts as enabled whenever at least one rule exists. The device proxy
            // counts as enabled whenever a PAC URL is set.
            SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules.Count > 0;
            SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);
            SiteEntitlements = authorizationData.SiteEntitlements;
            OnSessionDetailsUpdated?.Invoke();

            var dnsSettings = authorizationData.DnsSettings;
            // With no DNS settings, WebStatus keeps the DNS values taken from the claims token.
            if (dnsSettings.Count > 0)
            {
                var (servers, domains) = authorizationData.DnsSettings.ToDomainsExt();
                // Search domains are replaced even if the list is empty. Servers are replaced only
                // when there is at least one, so otherwise the claims-token servers stay.
                WebStatus.DnsSearchDomains = domains;
                if (servers.Count > 0)
                {
                    WebStatus.DnsServers = servers;
                }
            }

            // This is sent even when the DNS values are unchanged.
            OnSendWebStatus?.Invoke();
        }

        public void OnSuspend()
        {
            OnSuspend(false);
        }

        /// <summary>
        /// Suspended and SuspendedByPolicy are always set together, and OnResume clears both of
        /// them.
        /// </summary>
        public void OnSuspend(bool byPolicy)
        {
            SessionDetails.Suspended = true;
            SessionDetails.SuspendedByPolicy = byPolicy;
            OnSessionDetailsUpdated?.Invoke();
        }

        public void OnResume()
        {
            SessionDetails.Suspended = false;
            SessionDetails.SuspendedByPolicy = false;
            OnSessionDetailsUpdated?.Invoke();
        }

        public void OnPortalBannerShown()
        {
            // No update event is raised here. The flag goes out with the next event that fires.
            SessionDetails.PortalBannerShown = true;
        }

        public void UpdateSites(List<Site> sites)
        {
            // Equal site lists raise no event. A new list is stored as the same instance passed
            // in, not as a copy.
            if (Site.AreSitesEqual(sites, Sites))
            {
                return;
            }

            Sites = sites;
            OnSessionDetailsUpdated?.Invoke();
        }

        /// <summary>
        /// Fresh objects are assigned rather than reset in place, so a listener holding an old
        /// instance still sees the old values. Only OnSessionDetailsUpdated fires, not
        /// OnSendWebStatus.
        /// </summary>
        public void CleanUp()
        {
            SessionDetails = new SessionDetailsContract();
            Sites = new List<Site>();
            SiteEntitlements = new List<SiteEntitlements>();
            WebStatus = new WebStatusContract();
            OnSessionDetailsUpdated?.Invoke();
        }
    }
}
