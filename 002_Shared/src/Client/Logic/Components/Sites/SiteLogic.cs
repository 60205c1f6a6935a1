using Shared.Base;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Extensions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Owns the gateway connection for one site and mirrors its online state into ClientAppSource.
    /// </summary>
    public class SiteLogic
    {
        public SiteInfo SiteInfo { get; }
        public readonly ClientAppSource ClientAppSource;

        private readonly string _debugName;
        private bool _isConnected;
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private IGatewayLogic _gatewayLogic;

        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                // ClientAppSource.IsOnline is only written on a real transition, not on every
                // tick.
                if (_isConnected == value)
                    return;

                _isConnected = value;
                ClientAppSource.IsOnline = _isConnected;
            }
        }

        /// <summary>
        /// A site that is not connected always needs an update; a connected one defers to its
        /// gateway, and counts as not needing one if there is no gateway.
        /// </summary>
        public bool NeedsUpdate => IsConnected ? _gatewayLogic?.NeedsUpdate ?? false : true;

        public SiteLogic(string siteId, IGatewayLogicFactory gatewayLogicFactory)
        {
            SiteInfo = new SiteInfo(siteId);
            _debugName = siteId;
            _gatewayLogicFactory = gatewayLogicFactory;
            ClientAppSource = new ClientAppSource(siteId);
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Calling this again does nothing, because the gateway field is nulled after disposal.
        /// </summary>
        public void CleanUp()
        {
            if (_gatewayLogic != null)
            {
                Log.Debug(_debugName.CreateCallerLog("Disposing gatewayLogic"));
                ClientAppSource.Clear();
                _gatewayLogic.Dispose();
                _gatewayLogic = null;
            }
        }

        public void Process(SiteStatus siteStatus, Time currentTime)
        {
            // This is computed before the switch, so it reflects the gateway from the previous
            // tick. Only an Up site with a connected gateway counts.
            IsConnected = siteStatus.SiteState == SiteState.Up && (_gatewayLogic?.IsConnected ?? false);
            switch (siteStatus.SiteState)
            {
                // A disconnected site drops its gateway and skips processing for this tick.
                case SiteState.Disconnected:
                    _gatewayLogic?.Dispose();
                    _gatewayLogic = null;
                    return;
                // A gateway is created when there is none, or replaced when the reported gateway
                // name differs from the current one.
                case SiteState.Up when _gatewayLogic == null || siteStatus.GatewayName != _gatewayLogic.GatewayName:
                case SiteState.Connected when _gatewayLogic == null || siteStatus.GatewayName != _gatewayLogic.GatewayName:
                    Log.Debug(_debugName.CreateCallerLog("Connecting to gateway"));
                    ConnectGateway(siteStatus.GatewayName);
                    break;
            }

            _gatewayLogic?.Process(currentTime);
        }

        private void ConnectGateway(string gatewayId)
        {
            // The previous gateway is disposed first so a site never holds two gateways at once.
            _gatewayLogic?.Dispose();
            SiteInfo.GatewayName = gatewayId;
            _gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(SiteInfo.SiteId, gatewayId, _debugName, ClientAppSource);
        }
    }
}
