using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// IVpnDriver over the local proxy device: the site config is deployed to the device as a
    /// VpnDeployment, and the device's site statuses and control-channel traffic are passed on.
    /// </summary>
    public class ProxyVpnDriver : IVpnDriver
    {
        private const string DebugName = "ProxyVpnDriver";

        private readonly ProxyVpnDevice _device;
        private readonly object _deployLock = new object();
        private SiteConfig _lastSiteConfig;
        private (string Json, string P12, string Ca)? _lastDeployment;
        private (string Json, string P12, string Ca)? _pendingDeployment;
        private bool _deploying;
        private int _undeployCount;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnErrorDelegate OnError;
        public event OnConnectionChangedDelegate OnConnectionChanged;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        public bool Connected { get; private set; }
        public bool OutOfSync => false;
        public string DriverName => DebugName;

        public ProxyVpnDriver(ProxyVpnDevice device)
        {
            _device = device;
            _device.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            _device.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
            _device.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void Connect()
        {
            _device.Connect();
            Connected = true;
            OnConnectionChanged?.Invoke(true);
        }

        /// <summary>
        /// Called on every logic pass; only a changed deployment is handed on. The device's Deploy
        /// blocks until a site has connected, so it runs on a worker thread, one deployment after
        /// the other, always the latest.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // The site status provider publishes a new object on every change, so the same object
            // needs no conversion again.
            if (ReferenceEquals(siteConfig, _lastSiteConfig))
            {
                return;
            }

            var deployment = (Serializer.ToJson(SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig)), siteConfig.ClientCertificateP12, siteConfig.CaCert);
            lock (_deployLock)
            {
                _lastSiteConfig = siteConfig;
                if (deployment.Equals(_lastDeployment))
                {
                    return;
                }

                _lastDeployment = deployment;
                _pendingDeployment = deployment;
                if (_deploying)
                {
                    return;
                }
                _deploying = true;
            }

            new System.Threading.Thread(DeployPending) { IsBackground = true, Name = "ProxyVpnDriver deploy" }.Start();
        }

        private void DeployPending()
        {
            while (true)
            {
                (string Json, string P12, string Ca) deployment;
                int undeployCount;
                lock (_deployLock)
                {
                    if (_pendingDeployment == null)
                    {
                        _deploying = false;
                        return;
                    }

                    deployment = _pendingDeployment.Value;
                    _pendingDeployment = null;
                    undeployCount = _undeployCount;
                }

                try
                {
                    Log.Info(DebugName.CreateCallerLog("Deploying site config."));
                    _device.Deploy(deployment.Json, deployment.P12, deployment.Ca);
                    // An undeploy that came while Deploy ran must not leave these sites up.
                    if (undeployCount != _undeployCount)
                    {
                        _device.Logout(true);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(DebugName.CreateCallerLog($"Deploy failed: {e}"));
                }
            }
        }

        /// <summary>
        /// The native proxy's log level is set when the device is built.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            if (disconnectedSites.Count > 0)
            {
                _device.Restart();
            }
        }

        /// <summary>
        /// Before the deployment exists, or before the site has registered with the device, the
        /// send fails as a lost channel, which the gateway logic retries.
        /// </summary>
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            try
            {
                _device.SendToServer(contract);
            }
            catch (Exception e) when (e is NullReferenceException || e is KeyNotFoundException)
            {
                Log.Debug(DebugName.CreateCallerLog($"Site '{contract.SiteId}' is not deployed yet."));
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Logs out of every site; the device stays up, so the driver can connect again.
        /// </summary>
        public void UnDeploy()
        {
            lock (_deployLock)
            {
                _undeployCount++;
                _lastSiteConfig = null;
                _lastDeployment = null;
                _pendingDeployment = null;
            }

            _device.Logout(true);

            if (Connected)
            {
                Connected = false;
                OnConnectionChanged?.Invoke(false);
            }
        }

        public void Dispose()
        {
            UnDeploy();
        }
    }
}
