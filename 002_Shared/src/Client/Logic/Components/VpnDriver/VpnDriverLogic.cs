using System.Collections.Generic;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Drives the connection to the VPN driver from a periodic Process call: reconnects, pushes log
    /// level and site config, applies site status pushed by the driver, and requests certificate
    /// renewal on certificate errors.
    /// </summary>
    public class VpnDriverLogic
    {
        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

        private bool _connected;
        private string _ipV4;
        private string _ipV6;

        private readonly IVpnDriver _vpnDriver;
        private readonly Timeout _vpnDriverReconnectTimeout;

        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;

        private readonly string _debugName;

        private bool _trySetLogLevel = false;

        private bool _canUnDeploy;

        private Sites.Types.Sites _updatedSites;

        public LogicStatus Status { get; private set; }

        public VpnDriverLogic(IVpnDriver vpnDriver, Timeout reconnectTimeout, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectTimeout = reconnectTimeout;
            // Inactive until the first HasTimedOut check, so the first Process call is expected to
            // run a connection attempt immediately.
            _vpnDriverReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;

            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;

            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            
            _vpnDriver.Dispose();
        }
       
        /// <summary>
        /// Status is reset to Working on every call and only becomes Idle after a successful pass
        /// while the driver is in sync. Format and NotImplemented errors are rethrown as API
        /// incompatibility instead of being retried.
        /// </summary>
        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;

            if (!_vpnDriverReconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Armed before the attempt, so a failed attempt is retried when this timeout
                // expires; success turns it back off.
                _vpnDriverReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);

                if (ProcessInternal())
                {
                    _vpnDriverReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    if (!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException exception)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{exception.Message}'."));
            }
            catch (RpcException exception)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{exception.RpcError}'."));
            }
            catch (System.FormatException exception)
            {
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (System.NotImplementedException exception)
            {
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // While prerequisites such as authentication or a VPN certificate are missing, no
                // connection is opened; the pass still counts as done.
                if (_siteStatusProvider.WaitForPrerequisites())
                {
                    return true;
                }

                Log.Info(_debugName.CreateCallerLog("Connecting."));

                _vpnDriver.Connect();

                // A new connection starts with the driver's default level, so the current log
                // level must be pushed again.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));

                _vpnDriver.SetLogLevel(Log.Level);

                _trySetLogLevel = false;
            }

            // _canUnDeploy keeps the driver from being disposed more than once: it is disposed
            // only on the first pass where prerequisites become missing after a pass where they
            // were present.
            if (_siteStatusProvider.WaitForPrerequisites())
            {
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    
                    _vpnDriver.Dispose();
                }

                _canUnDeploy = false;
            }
            else
            {
                _canUnDeploy = true;

                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // Sites arrive on the driver's thread in HandleOnSiteStatusesChanged and are applied
            // here under the same lock, so the provider is only written from Process.
            if (_updatedSites != null)
            {
                lock (_siteStatusProvider)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));

                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        /// <summary>
        /// Any of the three certificate errors requests a VPN certificate renewal, unless a CA
        /// certificate update is already pending; that pending request is left unchanged.
        /// </summary>
        private void HandleError(VpnDriverError code, string message)
        {
            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));

            var certificateErrors = new HashSet<VpnDriverError> { VpnDriverError.BadCertificate, VpnDriverError.CertificateExpired, VpnDriverError.CertificateRevoked };
            if (certificateErrors.Contains(code)
                && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            var statuses = string.Join(";", sites.Statuses);

            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{statuses}'"));

            // Locks on the provider itself, the same object Process and
            // VpnDriverOnConnectionChanged lock on; only the latest snapshot is kept until the
            // next Process.
            lock (_siteStatusProvider)
            {
                _updatedSites = sites;
            }

            _ipV4 = ip4;
            _ipV6 = ip6;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            // After a disconnect, every site is marked disconnected so stale connected states are
            // not shown.
            if (!connected)
            {
                lock (_siteStatusProvider)
                {
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;

            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleLogLevelChanged(LogLevel logLevel)
        {
            _trySetLogLevel = true;
        }
    }
}
