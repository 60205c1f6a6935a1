using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Links site connectivity and control channel disconnects to gateway reconnect and timeout
    /// handling for one site and gateway. Dispose must be called to detach the event handlers.
    /// </summary>
    public class ControlChannelStatusProvider : IDisposable
    {
        private readonly IGatewayLogic _gatewayLogic;
        private readonly IControlChannelEvents _controlChannelEvents;
        private readonly string _siteId;
        private readonly string _gatewayId;
        private readonly string _debugName;
        private readonly ISiteStatusProvider _siteStatusProvider;
        /// <summary>
        /// Extra timeout buffer added after a server-side failure, passed to AddTimeoutBuffer as
        /// is.
        /// </summary>
        private const int TimeoutOnError = 30;

        public ControlChannelStatusProvider(string siteId, string gatewayId, string debugName,
            IGatewayLogic gatewayLogic, IControlChannelEvents controlChannelEvents, ISiteStatusProvider siteStatusProvider)
        {
            _siteId = siteId;
            _gatewayId = gatewayId;
            _debugName = debugName;
            _gatewayLogic = gatewayLogic;
            _controlChannelEvents = controlChannelEvents;
            _siteStatusProvider = siteStatusProvider;

            _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected += HandleSiteConnected;
            // The provider subscribes to these events, so they keep this object reachable until
            // Dispose removes the handlers.
            controlChannelEvents.OnControlChannelClosed += HandleControlChannelDisconnected;
        }

        public void Dispose()
        {
            _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected -= HandleSiteConnected;
            _controlChannelEvents.OnControlChannelClosed -= HandleControlChannelDisconnected;
        }

        private void HandleSiteDisconnected(string siteId)
        {
            // The site status events fire for every site, so only events for this provider's own
            // site are handled.
            if (_siteId != siteId)
            {
                return;
            }
            Log.Info(_debugName.CreateCallerLog("Site connection lost"));
            // Losing the site connection forces the gateway to reconnect.
            _gatewayLogic.ForceReconnect();
        }

        private void HandleSiteConnected(string siteId)
        {
            if (_siteId != siteId)
            {
                return;
            }
            
            Log.Info(_debugName.CreateCallerLog("Site connection recovered."));
            // Once the site is back, the gateway timeout returns to the Inactive behavior.
            _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.Inactive);
        }
        
        /// <summary>
        /// A single reason can trigger more than one step. ApiIncompatible both disables the
        /// timeout and marks the site disconnected. InternalServerError both adds the buffer and
        /// marks the site disconnected.
        /// </summary>
        private void HandleControlChannelDisconnected(DisconnectReason reason)
        {
            if (reason == DisconnectReason.InternalServerError || 
                reason == DisconnectReason.DeviceUnknown)
            {
                // DeviceUnknown only adds the buffer; it does not mark the site as disconnected.
                _gatewayLogic.AddTimeoutBuffer(TimeoutOnError);
            }
            
            if (reason == DisconnectReason.ApiIncompatible)
            {
                _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.ForceNeverTimeout);
            }
            
            if (reason == DisconnectReason.ApiIncompatible || reason == DisconnectReason.InternalServerError)
            {
                _siteStatusProvider.AddDisconnectedSites(new DisconnectedGateway(_siteId, _gatewayId));
            } 
        }
    }
}
