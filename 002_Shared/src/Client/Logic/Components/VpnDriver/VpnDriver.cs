using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// IVpnDriver over the driver service's JSON-RPC link. The client calls "config",
    /// "log-level", "gateway-disconnected", "send-to" and "undeploy"; the driver answers with the
    /// calls VpnDriverRpcService serves.
    /// </summary>
    public class VpnDriver : IVpnDriver
    {
        private readonly VpnDriverCommunication _communication;
        private SiteConfig _sentSiteConfig;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged
        {
            add => _communication.OnSiteStatusChanged += value;
            remove => _communication.OnSiteStatusChanged -= value;
        }

        public event OnErrorDelegate OnError
        {
            add => _communication.OnError += value;
            remove => _communication.OnError -= value;
        }

        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived
        {
            add => _communication.OnControlChannelMessageReceived += value;
            remove => _communication.OnControlChannelMessageReceived -= value;
        }

        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived
        {
            add => _communication.OnControlChannelErrorReceived += value;
            remove => _communication.OnControlChannelErrorReceived -= value;
        }

        public event OnConnectionChangedDelegate OnConnectionChanged;

        public bool Connected => _communication.Status == VpnDriverCommunicationStatus.Connected;

        /// <summary>
        /// Set when the driver restarted, until the site config has been sent again.
        /// </summary>
        public bool OutOfSync { get; private set; }

        public string DriverName => "VpnDriver";

        public VpnDriver(VpnDriverCommunication communication)
        {
            _communication = communication;
            _communication.OnStatusChanged += status => OnConnectionChanged?.Invoke(status == VpnDriverCommunicationStatus.Connected);
            _communication.OnHello += () => OutOfSync = true;
        }

        public void Connect()
        {
            _sentSiteConfig = null;
            _communication.Connect();
        }

        /// <summary>
        /// The site status provider publishes a new config object on every change, so only a new
        /// object, or a restarted driver, is sent.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            if (!OutOfSync && ReferenceEquals(siteConfig, _sentSiteConfig))
            {
                return;
            }

            _communication.Request("config", siteConfig);
            _sentSiteConfig = siteConfig;
            OutOfSync = false;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.Notify("log-level", new { level = logLevel.ToString() });
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            foreach (var disconnectedGateway in disconnectedSites)
            {
                _communication.Notify("gateway-disconnected", disconnectedGateway);
            }
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            _communication.Notify("send-to", contract);
        }

        public void UnDeploy()
        {
            _communication.Request("undeploy", null);
            _sentSiteConfig = null;
        }

        public void Dispose()
        {
            _sentSiteConfig = null;
            _communication.Close();
        }
    }
}
