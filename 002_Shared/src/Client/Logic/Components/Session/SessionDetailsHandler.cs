using System;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Holds the session state shown to the UI, in SessionDetails, and the state sent to the web
    /// status, in WebStatus. Each has its own event.
    /// </summary>
    public class SessionDetailsHandler
    {
        public delegate void SessionDetailsUpdated();
        public event SessionDetailsUpdated OnSessionDetailsUpdated;

        public SessionDetailsContract SessionDetails { get; private set; } = new SessionDetailsContract();
        public List<Site> Sites { get; private set; } = new List<Site>();
        public List<SiteEntitlements> SiteEntitlements { get; private set; } = new List<SiteEntitlements>();
        public WebStatusContract WebStatus { get; private set; } = new WebStatusContract();
        public bool IsSuspended => SessionDetails.Suspended;
        public event Action OnSendWebStatus;

        public void OnNewVpnStatus(bool connected, string ipv4, string ipv6)
        {
            SessionDetails.Connected = connected;
            SessionDetails.Ip4 = ipv4;
            SessionDetails.Ip6 = ipv6;
            OnSessionDetailsUpdated?.Invoke();
        }

        public void OnNewClaimsToken(AuthenticationData authenticationData)
        {
            // A null token clears the username and the DNS data, and marks the user as logged out.
            SessionDetails.Username = authenticationData?.ClaimsToken.Info.Username;
            OnSessionDetailsUpdated?.Invoke();

            WebStatus.DistinguishedName = authenticationData?.ClaimsToken.Info.DistinguishedName;
            WebStatus.LoggedIn = authenticationData != null;
            WebStatus.DnsServers = authenticationData?.DnsServers;
            WebStatus.DnsSearchDomains = authenticationData?.DnsSearchDomains;
            // Without authentication data, local DNS requests are not blocked.
            WebStatus.BlockLocalDnsRequests = authenticationData?.BlockLocalDnsRequests ?? false;
            OnSendWebStatus?.Invoke();
        }

        /// <summary>
        /// Only the login flag changes. DNS values from the expired token stay in place.
        /// </summary>
        public void OnClaimsTokenExpired()
        {
            WebStatus.LoggedIn = false;
            OnSendWebStatus?.Invoke();
        }

        public void OnNewEntitlementTokens(AuthorizationData authorizationData)
        {
            SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules.Count > 0;
            SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);
            SiteEntitlements = authorizationData.SiteEntitlements;
            OnSessionDetailsUpdated?.Invoke();

            // DNS settings from entitlements replace the search domains. They replace the servers
            // only when the new list is not empty, so the servers from the claims token are kept
            // otherwise.
            if (authorizationData.DnsSettings.Count > 0)
            {
                var (dnsServers, dnsSearchDomains) = authorizationData.DnsSettings.ToDomainsExt();
                WebStatus.DnsSearchDomains = dnsSearchDomains;
                if (dnsServers.Count > 0)
                {
                    WebStatus.DnsServers = dnsServers;
                }
            }
            OnSendWebStatus?.Invoke();
        }

        /// <summary>
        /// A plain suspension is never marked as caused by policy.
        /// </summary>
        public void Suspend()
        {
            Suspend(false);
        }

        public void Suspend(bool byPolicy)
        {
            SessionDetails.Suspended = true;
            SessionDetails.SuspendedByPolicy = byPolicy;
            OnSessionDetailsUpdated?.Invoke();
        }

        public void Resume()
        {
            SessionDetails.Suspended = false;
            SessionDetails.SuspendedByPolicy = false;
            OnSessionDetailsUpdated?.Invoke();
        }

        public void OnPortalBannerShown()
        {
            // Fires no event, so the flag shows up only with the next update.
            SessionDetails.PortalBannerShown = true;
        }

        public void UpdateSites(List<Site> sites)
        {
            // Listeners are notified only when the site list actually changes.
            if (!Site.AreSitesEqual(sites, Sites))
            {
                Sites = sites;
                OnSessionDetailsUpdated?.Invoke();
            }
        }

        public void CleanUp()
        {
            // Replaces the objects rather than clearing them, so any references held elsewhere
            // still see the old values. No web status event is raised.
            SessionDetails = new SessionDetailsContract();
            Sites = new List<Site>();
            SiteEntitlements = new List<SiteEntitlements>();
            WebStatus = new WebStatusContract();
            OnSessionDetailsUpdated?.Invoke();
        }
    }
}
