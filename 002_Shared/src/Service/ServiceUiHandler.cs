using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// Keeps automatic sign-in running from status events, and tracks the last errors and whether a
    /// new configuration is still waiting to be applied.
    /// </summary>
    public class ServiceUiHandler : IServiceConfigHandler, IDisposable
    {
        private const string ConnectionStatusSuspended = "Suspended. Full Client is currently running.";
        private const string ConnectionStatusWaitingConfigApply = "Waiting to apply new config";
        private const string ConnectionStatusSigningIn = "Signing in";
        private const string ConnectionStatusAdminSuspended = "Suspended on this network due to administrative policies";
        private const string ConnectionStatusSomeConnected = "Connected to some gateways but not all.";
        private const string ConnectionStatusNotConnected = "Connected to 0 gateways.";

        private readonly StatusProvider _statusProvider;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly IConfiguratorManager _configurationManager;
        private List<string> _lastErrors;
        private bool _newConfigReceived;
        private bool _stopRunning;
        private readonly IPlatformTools _platformTools;
        /// <summary>
        /// Wait between retries after a failed sign-in. Reload, Dispose and status updates cut it
        /// short.
        /// </summary>
        private readonly BlockingTimeout _timeout = new BlockingTimeout(60000);

        public bool Suspended => !_platformTools.ShouldIBeRunning;

        public ServiceUiHandler(StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            IConfiguratorManager configurationManager, IPlatformTools platformTools)
        {
            _statusProvider = statusProvider;
            _configurationManager = configurationManager;
            _platformTools = platformTools;
            _statusProvider.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _statusProvider.OnConnectionStatus += ConnectionStatusUpdated;
            _statusProvider.SetupLogic.OnCreateProfileError += ProfileCreationFailed;
            _sessionDetailsHandler = sessionDetailsHandler;
        }

        public void Dispose()
        {
            // The flag must be set before the wait is cancelled, so the woken login handler sees
            // it and returns instead of submitting.
            _stopRunning = true;
            _timeout.Cancel();
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            _configurationManager.ReloadConfiguration();
            // Marks the configuration as pending. Status then shows "waiting to apply" and the old
            // errors are hidden until a status update or profile error clears the flag.
            _newConfigReceived = true;
            _statusProvider.ClearProfile();
            _statusProvider.SetupLogic.RetrieveSetup();
            // Ends any ongoing retry wait so the new setup is used right away.
            _timeout.Cancel();
        }

        /// <summary>
        /// Gets the connections Gateway status
        /// </summary>
        /// <returns>The status of the VPN client, including pending config</returns>
        public string GetConnectionStatus()
        {
            // Checked in order: client suspension, then no connection, then admin suspension.
            // Admin suspension is only reported when at least some connection exists.
            if (Suspended)
            {
                return ConnectionStatusSuspended;
            }

            if (_statusProvider.ConnectionStatus == ConnectionStatus.NoneConnected)
            {
                return _newConfigReceived ? ConnectionStatusWaitingConfigApply : ConnectionStatusSigningIn;
            }

            if (_sessionDetailsHandler.SessionDetails.Suspended)
            {
                return ConnectionStatusAdminSuspended;
            }

            return GetConnectionStatusString(_statusProvider.ConnectionStatus);
        }

        /// <summary>
        /// Get's the connections Gateway status converted to a boolean
        /// </summary>
        /// <returns>Gateway is connected</returns>
        public bool IsConnected()
        {
            return _statusProvider.ConnectionStatus.IsConnected();
        }

        /// <summary>
        /// Gets the entitlements given out to the connected user. If not connected, return null
        /// </summary>
        /// <returns>null or a list of entitlements</returns>
        public List<string> GetEntitlements()
        {
            return _statusProvider.ConnectionStatus.IsConnected() ? 
                _sessionDetailsHandler.SiteEntitlements.SelectMany(siteEntitlement => siteEntitlement.Entitlements.Select(entitlement => entitlement.Name)).ToList() : null;
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.PartiallyConnected:
                    return ConnectionStatusSomeConnected;
                // Not reachable from GetConnectionStatus, which handles NoneConnected earlier.
                case ConnectionStatus.NoneConnected:
                    return ConnectionStatusNotConnected;
            }

            // Any other status is shown by its enum name.
            return status.ToString();
        }
        
        /// <summary>
        /// Requests that this device completes a logout procedure
        /// </summary>
        public void RequestLogout()
        {
            // Without a connection, or while already disconnecting, a logout request does nothing.
            if (_statusProvider.ConnectionStatus == ConnectionStatus.NoneConnected || _statusProvider.ConnectionStatus == ConnectionStatus.Disconnecting)
            {
                return;
            }
            
            _statusProvider.Logout(null, false);
        }

        public List<string> GetLastErrors()
        {
            // While a new configuration is pending, errors from the old one are hidden.
            return _newConfigReceived ? null : _lastErrors;
        }
        
        private void ProfileCreationFailed(Exception e)
        {
            _lastErrors = new List<string>() { e.Message };
            _newConfigReceived = false;
        }

        private void ConsumerActionsUpdated()
        {
            var actions = _statusProvider.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0)
            {
                return;
            }

            // Only the first pending action is tried for login. Renewal actions are then handled
            // across the whole list.
            if (actions.First() is ILoginAction firstLoginAction)
            {
                HandleLoginAction(firstLoginAction);
            }

            foreach (var action in actions)
            {
                if (action is RenewCertificateAction || action is RenewCredentialsAction)
                {
                    var errors = action.GetErrorMessages()?
                        .Where(ErrorMessage.HasError)
                        .Select(error => error.Message).ToList();

                    // If a renewal action has errors, the device is logged out instead of
                    // resubmitting. Without errors it is submitted automatically.
                    if (errors?.Count > 0)
                    {
                        _statusProvider.Logout(null, false);
                        continue;
                    }
                    
                    action.Submit();
                    continue;
                }
            }
        }

        private void ConnectionStatusUpdated(ConnectionStatus status)
        {
            Log.Debug("Reset");
            _lastErrors = null;
            _newConfigReceived = false;
            // Any status change clears errors and the pending flag and resets the retry wait.
            _timeout.Reset();
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // Skips the attempt while authentication is already running or after Dispose, so there
            // are no parallel or late submissions.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }
            
            var errors = GetErrors(loginAction);
            var errorExists = errors != null && errors.Count > 0;

            try
            {
                // Login is only tried with the stored configuration when there are no errors. An
                // unsupported provider turns into a recorded error instead of being thrown.
                if (!errorExists)
                {
                    loginAction.ServiceResponse(_configurationManager);
                    return;
                }
            }
            catch(ProviderNotSupportedException exception)
            {
                Log.Warn(exception.Message);
                errors = new List<string>{ exception.Message };
            }

            _lastErrors = errors;

            try
            {
                _newConfigReceived = false;
                // Blocks this thread for up to 60 seconds before the retry. Cancelling means
                // either a reload, in which case the retry goes ahead, or shutdown, in which case
                // it stops.
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                Log.Debug("Timeout was cancelled");
                if (_stopRunning)
                {
                    return;
                }
            }

            // Submits again, without a restart, once the wait ends or is cancelled by a reload.
            loginAction.SubmitWithLinks(false);
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            // Returns null when the action reports no error messages. Callers treat null the same
            // as an empty list.
            return loginAction.GetErrorMessages()?
                .Where(ErrorMessage.HasError)
                .Select(error => error.Message).ToList();
        }
    }
}
