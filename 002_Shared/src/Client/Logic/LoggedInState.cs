using Shared.App.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Gateway.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.UntrustedClaims;
using Shared.Service.Business.CommonClientTypes;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Api;
using System.Linq;
using System.Resources;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.TrustedNetwork;
using Shared.Client.App.Connection;
using Shared.TrustedNetwork;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Signed-in state. It turns the overall site status into Connecting, Connected, Partial or
    /// Failed, and a connect timeout keeps Connecting from lasting forever.
    /// </summary>
    internal class LoggedInState : InternalState
    {
        private Timeout _connectingTimeout;
        /// <summary>
        /// Starts as Connecting so the first Process call only raises a refresh once the status
        /// really changes.
        /// </summary>
        private ConnectionStatus _prevConnectedSitesStatus = ConnectionStatus.Connecting;

        public LoggedInState(BusinessLogic businessLogic, int connectingTimeout) : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Moving to a fresh LoggedInState is allowed, so a new login can restart the connect
            // cycle. The only other exit is disconnecting.
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            // Sub-logic runs first, so the site status read below reflects this tick.
            this.BusinessLogic.ProcessSubLogic(currentTime);

            ConnectionStatus connectionStatus = _prevConnectedSitesStatus;

            BusinessLogic.ConnectedSitesStatus connectedSitesStatus = this.BusinessLogic.GetConnectedSites();

            // Connected needs both an idle logic and every site up. Reaching it stops the timeout.
            if (this.BusinessLogic.Status == LogicStatus.Idle && connectedSitesStatus == BusinessLogic.ConnectedSitesStatus.All)
            {
                connectionStatus = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else
            {
                // Losing a site after being Connected falls back to Connecting and restarts the
                // timeout window.
                if (_prevConnectedSitesStatus == ConnectionStatus.Connected)
                {
                    connectionStatus = ConnectionStatus.Connecting;
                    _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);  
                }
                else if (_connectingTimeout.HasTimedOut(currentTime))
                {
                    // Turns the timeout off so it fires only once. After that the Failed or
                    // Partial verdict stays until something changes.
                    _connectingTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    // With no site up the result is Failed. With some but not all sites up it is
                    // Partial.
                    connectionStatus = connectedSitesStatus == BusinessLogic.ConnectedSitesStatus.None ? ConnectionStatus.Failed : ConnectionStatus.Partial;
                }
            }

            // Refreshes only on a real change, so a status held for many ticks does not notify
            // again.
            if (connectionStatus != _prevConnectedSitesStatus)
            {
                this.ConnectionStatus = connectionStatus;
                this.BusinessLogic.RefreshConnectionStatus();
            }

            _prevConnectedSitesStatus = connectionStatus;
        }

        /// <summary>
        /// Restarts the connect window with a new length and forces the state back to Connecting
        /// without telling BusinessLogic.
        /// </summary>
        public void ResetTimeout(int connectingTimeout)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
            this.ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        }

        public override string ToString()
        {
            return "loggedin";
        }

    }
}
