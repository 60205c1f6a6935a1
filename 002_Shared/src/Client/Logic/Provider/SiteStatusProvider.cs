using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Turns tokens and certificates into the site config and watches per-site state changes,
    /// deciding when certificates must be renewed. Shared state is guarded by one lock.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        #region private readonly instance variables

        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerUrl _controllerUrl;
        private readonly ITokenProvider _tokenProvider;
        private readonly bool _isAlwaysOnClient;

        #endregion

        #region private instance variables

        private bool _suspended;
        private List<DisconnectedGateway> _disconnectedSites = new List<DisconnectedGateway>();
        private readonly object _internalLock = new object();
        private bool _waitingForVpnCertificate;

        #endregion

        #region event handlers

        /// <summary>
        /// Unlike the proxy properties below, this throws when no authorization data is present.
        /// </summary>
        public bool TamperProofing => _tokenProvider.AuthorizationData.TamperProofing;

        public string ProxyAutoConfigUrl => _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl;

        public bool ProxyAutoConfigPersist => _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false;

        #endregion

        #region events

        public event SiteConfigUpdated OnSiteConfigUpdated;
        public event VpndDisconnectedDelegate OnVpndDisconnected;
        public event VpndConnectedDelegate OnVpndConnected;

        #endregion

        #region public instance variables

        public bool Suspended
        {
            get => _suspended;
            set
            {
                _suspended = value;
                // Make sure to subscribe to next sites update after coming in from sleep
                Sites = new Sites();
            }
        }

        #endregion

        #region Constructor

        public SiteStatusProvider(ControllerUrl controllerUrl, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, bool isAlwaysOnClient)
        {
            _controllerUrl = controllerUrl;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _isAlwaysOnClient = isAlwaysOnClient;

            _tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
            _tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfig;
            _tokenProvider.OnOverrideSrcUpdated += UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated += HandleOnVpnCertificateUpdated;
            _certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
        }

        /// <summary>
        /// A new CA certificate blocks config building until a VPN certificate is set, so the
        /// config never pairs a new CA with an old client certificate.
        /// </summary>
        private void HandleOnCaCertificateUpdated() => _waitingForVpnCertificate = true;

        private void HandleOnVpnCertificateUpdated()
        {
            // Cleared before the rebuild, or the rebuild would still be held back by the wait
            // check.
            _waitingForVpnCertificate = false; UpdateSiteConfig();
        }

        public void Dispose()
        {
            lock (_internalLock)
            {
                _tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
                _tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfig;
                _tokenProvider.OnOverrideSrcUpdated -= UpdateSiteConfig;
                _certificateProvider.OnVpnCertificateUpdated -= HandleOnVpnCertificateUpdated;
                _certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
            }
        }

        #endregion

        #region Backing fields

        SiteConfig _siteConfig;

        public SiteConfig SiteConfig
        {
            get => _siteConfig;
            private set { _siteConfig = value; NotifyOnSiteConfigUpdated(value); }
        }

        #endregion

        #region Sites

        bool _sitesChanged;

        /// <summary>
        /// Reports true on the first call after any assignment, then false until the next one; the
        /// change flag is reset under the same lock it is set in.
        /// </summary>
        public bool GetSitesOnChange(out Sites sites)
        {
            lock (_internalLock)
            {
                sites = SitesProp;
                // A null set also counts as changed, so callers may receive null with a true
                // result.
                if (!_sitesChanged && SitesProp != null)
                {
                    return false;
                }

                _sitesChanged = false;
                return true;
            }
        }

        Sites _sitesProp = new Sites();

        private Sites SitesProp
        {
            get => _sitesProp;
            set
            {
                lock (_internalLock)
                {
                    _sitesProp = value;
                    _sitesChanged = true;
                }
            }
        }
        
        /// <summary>
        /// Comparing with the previous statuses raises connect and disconnect events only for sites
        /// present in both sets; added or removed sites raise nothing.
        /// </summary>
        public Sites Sites
        {
            get
            {
                lock (_internalLock)
                {
                    return SitesProp;
                }
            }
            set
            {
                lock (_internalLock)
                {
                    foreach (var (key, existingSite) in SitesProp.Statuses)
                    {
                        if (value.Statuses.ContainsKey(key))
                        {
                            SiteStatus newSite = value.Statuses[key];
                            // change in connection
                            if (existingSite.SiteState != newSite.SiteState)
                            {
                                string reason = !string.IsNullOrEmpty(newSite.Error) ? $"Error '{newSite.Error}'." : "";

                                // went from VPN back to legacy auth - disconnect
                                if (existingSite.SiteState != SiteState.Disconnected && newSite.SiteState == SiteState.Disconnected)
                                {
                                    Log.Info(key.CreateCallerLog($"VPN failure with status '{newSite.SiteState}'. {reason}"));
                                    OnVpndDisconnected?.Invoke(key);
                                }
                                //connected to VPN from legacy. API might still be processing
                                else if (existingSite.SiteState == SiteState.Disconnected && newSite.SiteState != SiteState.Disconnected)
                                {
                                    Log.Info(key.CreateCallerLog("VPN connected. " + reason));
                                    OnVpndConnected?.Invoke(key);
                                }
                            }
                        }
                    }

                    SitesProp = value;

                    // While tokens are expired, a VPN certificate is awaited or the client is
                    // suspended, the statuses are stored but no renewal decision is made.
                    if (WaitForPrerequisites())
                    {
                        return;
                    }

                    int needsRenewal = SitesProp.Statuses.Count(status => NeedsVpnCertificateRenewal(status.Value));
                    if (needsRenewal > 0)
                    {
                        Log.Info($"{needsRenewal} sites require VPN certificate renewal.");
                        // Integer division: with 5 sites the threshold is 2, and with 1 site it is
                        // 0, so a single failing site forces renewal. A pending next CA check
                        // takes priority.
                        if (needsRenewal >= SitesProp.Statuses.Count / 2 && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
                        {
                            Log.Info("VPN certificate is not compatible with at least half of the sites. Will renew the VPN certificate.");
                            Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
                            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
                        }
                    }
                    // Checked after the renewal step, so this flag replaces a VPN renewal set just
                    // above in the same update.
                    if (SitesProp.Statuses.Any(status => status.Value.ErrorCode == (int)VpnDriverError.BadServerCertificate))
                    {
                        Log.Info($"VPN driver rejected the gateway certificate. Will check for the next CA certificate.");
                        _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                    }
                    if (SitesProp.Statuses.All(status => status.Value.SiteState == SiteState.Up))
                    {
                        Log.Info("Connected and logged into all sites.");
                    }

                    ParseSiteErrors(SitesProp.Statuses.Values);
                }
            }
        }

        private void ParseSiteErrors(IEnumerable<SiteStatus> siteStatuses)
        {
            foreach (int errorCode in siteStatuses.Select(status => status.ErrorCode).Distinct())
            {
                ParseSiteError(errorCode);
            }
        }

        private void ParseSiteError(int errorCode)
        {
            Log.Trace($"errorCode '{errorCode}'");
            if (errorCode == (int)VpnDriverError.IntegrityCheckFailed)
            {
                Log.Info("Integrity check failed. Client will reconnect.");
            }
        }

        /// <summary>
        /// Only expired, bad or revoked certificate errors count toward renewal; other driver
        /// errors do not.
        /// </summary>
        private bool NeedsVpnCertificateRenewal(SiteStatus status)
        {
            var vpnDriverError = (VpnDriverError)status.ErrorCode;
            switch (vpnDriverError)
            {
                case VpnDriverError.CertificateExpired:
                case VpnDriverError.BadCertificate:
                case VpnDriverError.CertificateRevoked:
                    return true;
            }
            return false;
        }

        #endregion

        public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway)
        {
            lock (_internalLock)
            {
                _disconnectedSites.Add(disconnectedGateway);
            }
        }

        public void SetAllSitesDisconnected()
        {
            lock (_internalLock)
            {
                // Only the status text is changed, the site state stays as it was, so no connect
                // or disconnect events follow from this.
                foreach (var status in Sites.Statuses)
                {
                    status.Value.Status = "disconnected";
                }
            }
        }

        public List<DisconnectedGateway> PopDisconnectedSites()
        {
            lock (_internalLock)
            {
                // The list is swapped rather than copied, so the caller owns the returned list and
                // later additions go to the new one.
                var disconnectedSites = _disconnectedSites;
                _disconnectedSites = new List<DisconnectedGateway>();
                return disconnectedSites;
            }
        }

        public bool WaitForPrerequisites()
        {
            return _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _waitingForVpnCertificate || Suspended;
        }

        void UpdateSiteConfig(object obj) => UpdateSiteConfig();

        /// <summary>
        /// Without a claims token or authorization data no config is published and the previous one
        /// stays; while waiting, a config with no sites is published.
        /// </summary>
        public void UpdateSiteConfig()
        {
            lock (_internalLock)
            {
                if (_tokenProvider.ClaimsToken == null || _tokenProvider.AuthorizationData == null)
                {
                    return;
                }

                var sites = new List<Site>();
                if (!WaitForPrerequisites())
                {
                    foreach (var entitlementToken in _tokenProvider.AuthorizationData.Tokens)
                    {
                        var spaConfig = _certificateProvider.GetSpa(entitlementToken).ToSpaConfig();
                        var site = SiteParser.CreateSite(entitlementToken, spaConfig);
                        sites.Add(site);
                    }
                }

                var controllers = new List<string>();
                if (_controllerUrl != null)
                {
                    string controllerNoScheme = _controllerUrl.Url.Host;
                    //if it has a colon it is an IPv6 without [].
                    if (controllerNoScheme.Contains(":") && !controllerNoScheme.Contains("["))
                    {
                        controllerNoScheme = "[" + controllerNoScheme + "]";
                    }
                    controllerNoScheme = controllerNoScheme + ":" + _controllerUrl.Url.Port;
                    controllers.Add(controllerNoScheme);
                }

                var ringfenceRules = new List<RingfenceContract>();

                // Each rule becomes one entry per action, all with the rule's name; ports fall
                // back to the action's types when ports are absent.
                foreach (RingfenceRuleContract rule in _tokenProvider.AuthorizationData.RingfenceRules)
                {
                    foreach (RingfenceActionContract action in rule.Actions)
                    {
                        ringfenceRules.Add(new RingfenceContract
                        {
                            Name = rule.Name,
                            Action = action.Action,
                            Direction = action.Direction,
                            Protocol = action.Protocol,
                            Hosts = action.Hosts,
                            Ports = action.Ports ?? action.Types,
                        });
                    }
                }

                // Assigning raises the update event while the lock is still held, so handlers run
                // inside it.
                SiteConfig = new SiteConfig(sites)
                {
                    CaCert = _certificateProvider.CaCertificate,
                    ClientCertificateP12 = _certificateProvider.VpnCertificate,
                    DnsServers = _tokenProvider.AuthenticationData.DnsServers,
                    DnsSearchDomains = _tokenProvider.AuthenticationData.DnsSearchDomains,
                    PolicyDnsDomains = _tokenProvider.AuthorizationData.DnsSettings.ToDomains(),
                    BlockLocalDnsRequests = _tokenProvider.AuthenticationData.BlockLocalDnsRequests,
                    EnforceWindowsNetworkProfileAsDomain = _tokenProvider.AuthenticationData.EnforceWindowsNetworkProfileAsDomain,
                    RingfenceRules = ringfenceRules,
                    VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
                    VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
                    VerifyAutoConfigUrl = _tokenProvider.AuthorizationData.TamperProofing,
                    Controllers = controllers,
                    Background = _isAlwaysOnClient,
                    ProxyAutoConfigUrl = _tokenProvider.AuthorizationData.ProxyAutoConfigUrl,
                    ProxyAutoConfigUrlPersist = _tokenProvider.AuthorizationData.ProxyAutoConfigPersist,
                    OverrideSrcIp = _tokenProvider.OverrideSrcIp
                };
            }
        }

        void NotifyOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            Log.Debug(siteConfig?.ToString());
            OnSiteConfigUpdated?.Invoke(siteConfig);
        }
    }
}
