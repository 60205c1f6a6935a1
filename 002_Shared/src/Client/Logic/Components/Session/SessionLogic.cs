using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Base.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Drives one profile's session through Idle, LoggingIn, LoggedIn and Disconnecting states;
    /// sub-logics for the connected phase are created when LoggedIn is prepared and torn down when
    /// LoggedIn and Disconnecting are discarded.
    /// </summary>
    public class SessionLogic : ISessionSettingsProvider, IStateLogic
    {
        public enum ConnectedSitesStatus { None, Partially, All }

        public readonly Profile Profile;
        private bool _keepRunning = true;
        private ControllerDefinedClientSettings _clientSettings;

        #region Instantiated at creation
        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;

        private readonly bool _isPlap;
        #endregion

        private readonly LoginData _loginData;

        #region Not instantiated at creation
        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;
        #endregion

        private ErrorMessage _logoutErrorMessage;
        private bool _removeCredentialsOnLogout;
        private bool _shouldAutoLogin;
        private bool _disposing;
        private bool _updateConnectionStatus;

        private IInternalState _internalState;
        private IInternalState _queuedState;

        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

        public IActionCenter ActionCenter
        {
            get;
        }

        public SessionDetailsHandler SessionDetailsHandler { get; }
        public bool IsSuspended => SessionDetailsHandler.IsSuspended;
        public string ProfileId => Profile.ExtractedId;

        public ControllerDefinedClientSettings ClientSettings
        {
            get => _clientSettings;
            set
            {
                Shared.Debug.Log.Debug("New client settings from controller.");
                _clientSettings = value;
                if (_clientSettings != null)
                {
                    // Show (not set by the controller) leaves the locally stored preference
                    // untouched, so only an explicit controller policy overrides it.
                    if (_clientSettings.SamlAutoSignIn != Toggle.Show)
                    {
                        _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                    }

                    if (_clientSettings.AutoStart != Toggle.Show)
                    {
                        _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                    }
                }

                // Sent even when the value is null so the UI always sees the latest settings
                // state.
                _statusProvider.SendCurrentState();
            }
        }

        public LogicStatus Status
        {
            get
            {
                // Any sub-logic not idle makes the whole session Working; for example Idle,
                // Working, Idle gives Working. This throws if read before the LoggedIn sub-logics
                // exist.
                return new[] { _vpnDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status }.Aggregate(LogicStatus.Idle, (acc, status) =>
                {
                    return new[] { acc, status }.All(s => s == LogicStatus.Idle) ? LogicStatus.Idle : LogicStatus.Working;
                });
            }
        }

        public SessionLogic(ActionCenter actionCenter,
            Profile profile,
            ITokenProvider tokenProvider,
            LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory,
            AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider,
            bool shouldAutoLogin,
            bool isPlap = false)
        {
            ActionCenter = actionCenter;
            // Starts in IdleState so the transition to LoggingInState below passes, because
            // IdleState only accepts LoggingInState.
            _internalState = new IdleState(this);
            Profile = profile;
            _tokenProvider = tokenProvider;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _shouldAutoLogin = shouldAutoLogin;

            _loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            _isPlap = isPlap;

            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;

            tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
            tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdated;

            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;

            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;

            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;

            // Entering LoggingInState creates the login logic through PrepareState, so this must
            // come after every field the factory reads is set.
            UpdateInternalState(new LoggingInState(this), updateUi: true);
        }

        public void Dispose()
        {
            Debug.Log.Debug("Begin dispose");
            _disposing = true;
            _logoutErrorMessage = null;

            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            Debug.Log.Debug("Dispose finished");
        }

        public void Reset()
        {
            // Only queued here; the state changes on the next Process call, so Reset from another
            // caller never swaps state in the middle of a Process run.
            _queuedState = new IdleState(this);
            ReleaseProcess();
        }

        public void Suspend(bool byPolicy = false)
        {
            // Suspending a disconnected session would leave SessionDetailsHandler suspended with
            // nothing to resume.
            if (ConnectionStatus.IsDisconnected())
            {
                return;
            }

            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = true;
            }

            SessionDetailsHandler.Suspend(byPolicy);
        }

        public void Resume()
        {
            SessionDetailsHandler.Resume();
            // Resume assumes the LoggedIn sub-logics exist; _controllerLogic is null before the
            // first login.
            _controllerLogic.StartScheduledDeviceClaimUpdate(true);

            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = false;
            }
        }

        public void ReleaseProcess()
        {
            _loginLogic?.Release();
        }

        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        public void PortalBannerShown()
        {
            SessionDetailsHandler.OnPortalBannerShown();
        }

        public ConnectedSitesStatus GetConnectedSites()
        {
            var sites = _sitesLogic.GetSites();
            // An empty site list counts as None, not All, because zero connected returns before
            // the comparison.
            var connectedSitesCount = sites.Count(service => service.Connected);

            if (connectedSitesCount == 0)
            {
                return ConnectedSitesStatus.None;
            }
            return connectedSitesCount == sites.Count
                ? ConnectedSitesStatus.All
                : ConnectedSitesStatus.Partially;
        }

        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Debug.Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;

            // Queued like Reset, so the state changes at the start of the next Process call. The
            // flag and message set above are read by ProcessDisconnecting and then by the next
            // login.
            _queuedState = new DisconnectingState(this);
        }

        private void UpdateAvailableSites()
        {
            List<Site> sites = _sitesLogic.GetSites();
            sites?.ForEach(site =>
            {
                EntitlementToken token = _tokenProvider.GetEntitlementToken(site.Name);
                site.ShortName = token?.SiteInfo.ShortName;
                site.Description = token?.SiteInfo.Description;
                // Sites without an entitlement token get null names and a count of 0 instead of
                // throwing.
                site.EntitlementCount = token?.SiteEntitlements.Entitlements.Count ?? 0;
            });

            SessionDetailsHandler.UpdateSites(sites);
        }

        private void Logout()
        {
            Debug.Log.Info("Logging out from gateways and cleaning up.");
            _shouldAutoLogin = false;
            _tokenProvider.CleanUp();
            _platformTools.Pause = false;
            Debug.Log.Info("Logout done.");
        }

        private void ClearLoginSettings()
        {
            Debug.Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Debug.Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        private void HandleNetworkSuspend()
        {
            Suspend(byPolicy: true);
        }

        private void HandleNetworkResume()
        {
            Resume();
        }

        private void HandleIpAddressChange()
        {
            _controllerLogic.StartScheduledDeviceClaimUpdate(false);
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            // Only the newest update result is kept: an older pending one is dropped before the
            // new one is queued or consumed.
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            var consumable = new UpdateClientConsumable(updateResult);
            // Before login finishes there is no consumer, so the result waits in _loginData and is
            // handed over in PrepareState for LoggedIn.
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(consumable);
            }
            else
            {
                _userActionLifeCycleLogic.Consume(consumable);
            }
        }

        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                // Before login _userActionLifeCycleLogic is null, so the notice is skipped then.
                _userActionLifeCycleLogic?.Consume(new UnsupportedShortcutConsumable(source));
                return;
            }
        }

        private void HandleSessionDetailsUpdated()
        {
            _statusProvider.SessionDetailsUpdated();
        }

        private void HandleNetworkAddressChanged(object sender, EventArgs args)
        {
            // The network logic only exists after login, so changes that come earlier are dropped.
            if (_internalState is not LoggedInState)
            {
                Debug.Log.Debug("Ignoring network change because we haven't logged in yet.");
                return;
            }

            _deviceNetworkLogic?.ResetTimeout(3);
        }

        private void HandleSignOutAfterIdle()
        {
            Debug.Log.Info("Signing out after staying idle.");
            Logout(removeCredentials: false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }

        private void HandleEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            _deviceNetworkLogic?.ResetTimeout();
            ControllerDefinedClientSettings clientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            ClientSettings = clientSettings;
            _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(clientSettings);

            // Only an explicit Disabled removes saved credentials; Show or missing
            // settings keep them.
            if (clientSettings?.KeepMeSignedIn == Toggle.Disabled)
            {
                Debug.Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            Debug.Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            // A token update can arrive while disposing; starting an update then would run against
            // torn-down logic.
            if (_disposing)
            {
                Debug.Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Debug.Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        public void Process(Time currentTime)
        {
            // Queued transitions from Logout and Reset are applied first, so the state processed
            // below is always the current one.
            UpdateToQueuedState();

            try
            {
                _internalState.Process(currentTime);
            }
            catch (InvalidOperationException)
            {
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }

            // The status is pushed to the UI only when a state asked for it, which avoids a push
            // every cycle.
            if (!_updateConnectionStatus)
            {
                return;
            }

            _statusProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        internal void ProcessSubLogic(Time currentTime)
        {
            // The platform can pause processing; every sub-logic is skipped together so they stay
            // in step.
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _deviceNetworkLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);
            ProcessVpnDriver(currentTime);
            // Sites are synchronized every cycle; the flag only tells SitesLogic whether the set
            // itself changed.
            bool sitesChanged = _siteStatusProvider.GetSitesOnChange(out Sites.Types.Sites sites);
            _sitesLogic.SynchronizeSites(sites, sitesChanged, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Debug.Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (VpnDriverMalfunctionException e)
            {
                Debug.Log.Error("Error in TUN driver. Error: " + e.Message);
                Logout(false, new ErrorMessage(e.Message));
            }
        }

        internal void ProcessLoggingIn(Time currentTime)
        {
            // The pending logout message and credential flag are given to login once, then the
            // message is cleared so it is not shown again.
            var continueProcessing = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout);

            _logoutErrorMessage = null;

            if (!continueProcessing || !_keepRunning)
            {
                return;
            }

            Debug.Log.Debug("Login finished.");
            // This must execute before the processors in ProcessSub
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout), updateUi: false);

            // Start consuming Device Network state before some VPN hosts connect
            _deviceNetworkLogic?.Process(currentTime);

            ProcessVpnDriver(currentTime);

            ProcessSubLogic(currentTime);

            // Deferred until after the first sub-logic pass because the transition above used
            // updateUi false.
            NotifyNewState(_internalState);
        }

        internal void ProcessDisconnecting()
        {
            Debug.Log.Info("Disconnecting.");

            // Removing credentials also drops the client certificate, refresh token, cookies,
            // remember-me and certificate pin, so the next login cannot reuse any of them.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();
                if (Profile.IdentityProvider is IdentityProviders.CertificateProvider certificateProvider)
                {
                    certificateProvider.SecureCertificate.RemoveCertificatePin();
                }
            }

            Logout();
            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();

            // This must execute after all processors have been removed
            UpdateInternalState(new LoggingInState(this));

            Debug.Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        #region IStateLogic

        public void PrepareState(IInternalState internalState)
        {
            Debug.Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

            // Each entry into LoggingIn builds a new login logic with the current auto-login flag,
            // which Logout sets to false.
            if (internalState is LoggingInState)
            {
                _loginLogic = _loginLogicFactory.Create(_loginData, this, _statusProvider, _shouldAutoLogin, _isPlap);
            }

            if (internalState is LoggedInState)
            {
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                // Handlers are subscribed to a newly created object each time, so they are never
                // unsubscribed here.
                _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                // Hands over consumables saved before login, such as a pending client update
                // result.
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);
                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _clientIdleLogic = _connectedLogicFactory.CreateClientIdleLogic();
                _clientIdleLogic.OnTrigger += HandleSignOutAfterIdle;
                // Runs last so that every listener made above exists before the site config
                // arrives.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        public void DiscardState(IInternalState internalState)
        {
            Debug.Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

            if (internalState is LoggingInState)
            {
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                // Only controller and user-action logic are released when LoggedIn is left;
                // network, VPN and site objects stay until Disconnecting is discarded, so they
                // keep running while the disconnect is in progress.
                _controllerLogic.Dispose();

                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;

                _controllerLogic.OnLogout -= Logout;
                _clientIdleLogic.OnTrigger -= HandleSignOutAfterIdle;
            }

            if (internalState is DisconnectingState)
            {
                _deviceNetworkLogic = null;

                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.Dispose();
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;
            }
        }

        #endregion

        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return; 
            }

            Debug.Log.Debug($"Queued state '{_queuedState}']");
            UpdateInternalState(_queuedState);
            _queuedState = null;
        }

        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            // The current state decides whether the move is allowed; a rejected move is silently
            // ignored, and no Prepare or Discard hook runs here.
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Debug.Log.Debug($"NewLogicState '{newState}', prev '{_internalState}']");

            _internalState = newState;

            if (!updateUi)
            {
                return;
            }
            NotifyNewState(newState);
        }

        private void NotifyNewState(IInternalState state)
        {
            try
            {
                _statusProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
                // This try block prevents a exception crash whenever the UI (DEUI) is closed and other talk to shell operation are executed. There should be a catch operation try block at LC that does not crash in case of any exception.
            }
        }
    }
}
