using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Error codes reported by the VPN driver; None means no error occurred.
    /// </summary>
    public enum VpnDriverError
    {
        None,
        IllegalParameter,
        NoSuchVpnName,
        InvalidRequest,
        NoSuchMethod,
        CertificateExpired,
        CertificateRevoked,
        BadCertificate,
        BadServerCertificate,
        IpAddressChanged,
        /// <summary>
        /// Reported around a suspend and resume of the device.
        /// </summary>
        SuspendedResumed,
        IntegrityCheckFailed,
        NetworkError,
        Unknown
    }

    public delegate void VpndDisconnectedDelegate(string siteId);

    public delegate void VpndConnectedDelegate(string siteId);

    /// <summary>
    /// Passes the new site configuration.
    /// </summary>
    public delegate void SiteConfigUpdated(SiteConfig siteConfig);

    /// <summary>
    /// Tracks the site configuration and the disconnected gateways.
    /// </summary>
    public interface ISiteStatusProvider : IDisposable
    {
        event SiteConfigUpdated OnSiteConfigUpdated;
        event VpndDisconnectedDelegate OnVpndDisconnected;
        event VpndConnectedDelegate OnVpndConnected;

        SiteConfig SiteConfig { get; }
        /// <summary>
        /// Write-only: the latest site status is pushed into the provider through this property.
        /// </summary>
        Components.Sites.Types.Sites Sites { set; }

        bool TamperProofing { get; }
        string ProxyAutoConfigUrl { get; }
        bool ProxyAutoConfigPersist { get; }

        /// <summary>
        /// Queues a disconnected gateway until PopDisconnectedSites is called.
        /// </summary>
        void AddDisconnectedSites(DisconnectedGateway disconnectedGateway);
        void SetAllSitesDisconnected();
        /// <summary>
        /// Returns the queued gateways; "Pop" means the queue is emptied.
        /// </summary>
        List<DisconnectedGateway> PopDisconnectedSites();
        /// <summary>
        /// Waits until the prerequisites are met and returns whether they were.
        /// </summary>
        bool WaitForPrerequisites();
    }
}
