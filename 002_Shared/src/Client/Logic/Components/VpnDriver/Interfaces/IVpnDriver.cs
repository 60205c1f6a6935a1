using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// Reports the site status together with the current IPv4 and IPv6 addresses.
    /// </summary>
    public delegate void OnSiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

    /// <summary>
    /// Passes the error code with a message.
    /// </summary>
    public delegate void OnErrorDelegate(VpnDriverError code, string message);

    /// <summary>
    /// Wrapper around the native VPN driver; it also carries control channel traffic.
    /// </summary>
    public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
    {
        event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        event OnErrorDelegate OnError;
        
        /// <summary>
        /// True when the driver's state no longer matches the client's.
        /// </summary>
        bool OutOfSync { get; }
        string DriverName { get; }

        void Connect();
        /// <summary>
        /// Removes the driver.
        /// </summary>
        void UnDeploy();

        /// <summary>
        /// Sends the site configuration to the driver.
        /// </summary>
        void SynchronizeSiteConfig(SiteConfig siteConfig);
        void SetLogLevel(LogLevel logLevel);
        /// <summary>
        /// Tells the driver which gateways have disconnected.
        /// </summary>
        void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);
    }
}
