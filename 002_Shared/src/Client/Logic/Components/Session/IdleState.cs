using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Idle state: does nothing and can only move on to logging in.
    /// </summary>
    internal class IdleState : InternalState<SessionLogic>
    {
        public IdleState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Idle)
        {
        }

        /// <summary>
        /// Only LoggingInState may follow, so a Logout queued while idle is ignored.
        /// </summary>
        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState;
        }

        public override void Process(Base.Types.Time currentTime)
        {
        }

        public override string ToString()
        {
            return "idle";
        }
    }

    /// <summary>
    /// Reports Idle as the connection status while login runs; it can only move forward to
    /// LoggedInState.
    /// </summary>
    internal class LoggingInState : InternalState<SessionLogic>
    {
        public LoggingInState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState;
        }

        public override void Process(Base.Types.Time currentTime)
        {
            Logic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }
    }

    /// <summary>
    /// Turns site connectivity into Connecting, Connected, Warning or Error using a connecting
    /// timeout.
    /// </summary>
    internal class LoggedInState : InternalState<SessionLogic>
    {
        /// <summary>
        /// Starts at Connecting to match the status passed to the base class, so the first pass
        /// only reports a real change.
        /// </summary>
        private ConnectionStatus _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        private Base.Types.Timeout _connectingTimeout;

        public LoggedInState(SessionLogic sessionLogic, int connectingTimeout) : base(sessionLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Base.Types.Timeout(connectingTimeout, Base.Types.Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // LoggedIn to LoggedIn is allowed, so the state can be replaced without leaving the
            // connected phase.
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override void Process(Base.Types.Time currentTime)
        {
            Logic.ProcessSubLogic(currentTime);

            var updatedConnectionStatus = _prevConnectedSitesStatus;
            SessionLogic.ConnectedSitesStatus connectedSitesStatus = Logic.GetConnectedSites();

            if (Logic.Status == LogicStatus.Idle &&
                connectedSitesStatus == SessionLogic.ConnectedSitesStatus.All)
            {
                updatedConnectionStatus = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else if (_prevConnectedSitesStatus == ConnectionStatus.Connected)
            {
                updatedConnectionStatus = ConnectionStatus.Connecting;
                _connectingTimeout.ActivateTimeout(currentTime, Base.Types.Timeout.Behavior.Normal);
            }
            else if (_connectingTimeout.HasTimedOut(currentTime))
            {
                // Turned off after it fires, so Warning or Error is decided once and not checked
                // again each cycle.
                _connectingTimeout.TimeoutBehavior = Base.Types.Timeout.Behavior.Inactive;
                // No connected sites after the timeout gives NoneConnected; some connected gives
                // PartiallyConnected.
                updatedConnectionStatus = connectedSitesStatus == SessionLogic.ConnectedSitesStatus.None
                    ? ConnectionStatus.NoneConnected
                    : ConnectionStatus.PartiallyConnected;
            }

            if (updatedConnectionStatus != _prevConnectedSitesStatus)
            {
                ConnectionStatus = updatedConnectionStatus;
                Logic.RefreshConnectionStatus();
            }

            _prevConnectedSitesStatus = updatedConnectionStatus;
        }

        public void ResetTimeout(int connectingTimeout)
        {
            _connectingTimeout = new Base.Types.Timeout(connectingTimeout, Base.Types.Timeout.Behavior.Normal);
            ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        }

        public override string ToString()
        {
            return "loggedin";
        }
    }

    internal class DisconnectingState : InternalState<SessionLogic>
    {
        public DisconnectingState(SessionLogic sessionLogic) : base(sessionLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Allows going back to logging in for the next sign-in, or to Idle after a Reset.
            return newState is IdleState || newState is LoggingInState;
        }

        public override void Process(Base.Types.Time currentTime)
        {
            Logic.ProcessDisconnecting();
        }

        public override string ToString()
        {
            return "disconnecting";
        }
    }
}
