using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Newtonsoft.Json;
using Shared.Utility.Json;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.DeviceClaims;

using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Bridges the user interface and the active session: forwards action-center events and raises
    /// connection, settings and lifecycle events, most of which end with a current-state push.
    /// </summary>
    public class StatusProvider : IActionCenterConsumer
    {
        public IActionCenterSession ActionCenter;

        /// <summary>
        /// With no session the list is a new empty one on every call, so callers may modify it
        /// without touching shared state.
        /// </summary>
        public List<IAction> GetPendingConsumerActions() => 
            ActionCenter?.GetPendingConsumerActions() ?? new List<IAction>();
     
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        /// <summary>
        /// Falls back to a store owned by this instance, so callers never get null before a session
        /// exists.
        /// </summary>
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        public IUserAction GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);

        public AppSettings AppSettings { get; set; }

        private SetupLogic _setupLogic;
        public SetupLogic SetupLogic
        {
            get { return _setupLogic; }
            // Unhooks the old instance before hooking the new one so a replaced setup logic stops
            // triggering state pushes; a null value throws on the subscription below.
            set
            {
                if (_setupLogic != null)
                    _setupLogic.OnSetupUpdated -= SendCurrentState;

                _setupLogic = value;
                _setupLogic.OnSetupUpdated += SendCurrentState;
            }
        }

        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        /// <summary>
        /// Reads through to the current session provider, so the result changes whenever the
        /// fetcher reports a new provider.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings => _sessionSettingsProvider?.ClientSettings ?? 
            _clientSettingsDefault;

        private readonly SessionDetailsHandler _sessionDetailsHandler = new SessionDetailsHandler();
        public SessionDetailsHandler SessionDetailsHandler => _sessionSettingsProvider?.SessionDetailsHandler ?? 
            _sessionDetailsHandler;

        private ConnectionStatus _status;
        public ConnectionStatus ConnectionStatus
        {
            get { return _status; }
            // Equal values return early, so listeners see a change only once even if the same
            // status is assigned again.
            set
            {
                Log.Debug($"Current status {_status} changed to new status {value}");
                if (_status == value)
                    return;

                Log.Debug($"New connection status '{_status}'");
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }

        private ISessionSettingsProvider _sessionSettingsProvider;

        private ISessionSettingsFetcher _sessionSettingsFetcher;
        public ISessionSettingsFetcher SessionSettingsFetcher
        {
            get => _sessionSettingsFetcher;
            set
            {
                // Each assignment adds a subscription without removing any from a previous
                // fetcher, and a null value throws here.
                _sessionSettingsFetcher = value;
                _sessionSettingsFetcher.OnSessionSettingsProviderUpdated += HandleSessionSettingsFetcherUpdated;
            }
        }

        public ClientType ClientType { get; }

        public StatusProvider(ClientType clientType)
        {
            ClientType = clientType;
        }
        
        /// <summary>
        /// Called by the fetcher whenever the session changes; handlers must come off the old
        /// action center first or events from a stale session would still reach the user interface.
        /// </summary>
        private void HandleSessionSettingsFetcherUpdated(ISessionSettingsProvider sessionSettingsProvider)
        {
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            _sessionSettingsProvider = sessionSettingsProvider;
            
            // On a null provider the old action center keeps its reference but is unsubscribed, so
            // its queries still answer while its events no longer flow.
            if (_sessionSettingsProvider == null)
            {
                Log.Info("No session currently in use");
                return;
            }

            ActionCenter = _sessionSettingsProvider.ActionCenter;

            Log.Debug("Session has been updated");
            ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        public event ConnectionStatusDelegate OnConnectionStatus;
        public event AppSettingsUpdatedDelegate OnSettingsUpdated;
        public event LocaleInvokedDelegate OnLocaleInvoked;
        public event SystemInformationDelegate OnSystemInformationInvoked;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event SessionDetailsUpdatedDelegate OnSessionDetailsUpdated;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event SuspendResumeDelegate OnSuspend;
        public event SuspendResumeDelegate OnResume;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public event PortalBannerShownDelegate OnPortalBannerShown;
        public event SwitchProfileDelegate OnSwitchProfile;
        public event RemoveProfileDelegate OnRemoveProfile;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event WeblinkActivatedDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;

        /// <summary>
        /// Many notifications end here, so a user interface handler for this event runs after
        /// nearly every change.
        /// </summary>
        public void SendCurrentState() => OnSendCurrentState?.Invoke();

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Log.Debug("Logging out");
            OnLogout?.Invoke(clearCredentials, errorMessage);
        }

        public void Suspend()
        {
            Log.Debug("Suspending");
            OnSuspend?.Invoke();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            OnResume?.Invoke();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            NotifyOnShutdown();
        }

        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);
            OnSwitchProfile?.Invoke(id);
        }

        public void RemoveProfile(string id)
        {
            Log.Debug("Remove profile " + id);
            OnRemoveProfile?.Invoke(id);
        }

        /// <summary>
        /// Needs AppSettings with a Setup to be set first, otherwise it throws.
        /// </summary>
        public void ClearProfile() => 
            AppSettings.Setup.ClearProfile();

        public void WipeData()
        {
            Log.Debug("Wiping data");
            NotifyOnWipeData();
        }

        public void Ready(ReadyParams readyParams)
        {
            Log.Trace("Received ready");
            NotifyOnReady(readyParams);
        }

        /// <summary>
        /// The settings setters below mutate AppSettings in place, then raise the settings event
        /// and a state push; AppSettings must be set before any of them is called.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetDisplayName(string displayName)
        {
            AppSettings.Setup.UpdateDisplayName(displayName);
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetLocale(string locale) => OnLocaleInvoked?.Invoke(locale);

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, 
            object browser, string host) => 
            OnSystemInformationInvoked?.Invoke(locale, os, version, deviceId, browser, host);

        public void SessionDetailsUpdated() => OnSessionDetailsUpdated?.Invoke();

        public void PortalIntroductionShown() => OnPortalBannerShown?.Invoke();

        public void SendStoredSettings(string secureStorageBlob) => OnSendStoredSettings?.Invoke(secureStorageBlob);

        private void NotifyOnShutdown() => OnShutdown?.Invoke();

        private void NotifyOnWipeData() => OnWipeData?.Invoke();

        private void NotifyOnReady(ReadyParams readyParams)
        {
            // The check keeps readyParams from being serialized when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("NotifyOnReady with '" + Serializer.ToJson(readyParams) + "'");
            }

            OnReady?.Invoke(readyParams);
        }

        /// <summary>
        /// Listeners receive the status first; the full state push follows so the user interface
        /// can redraw from it.
        /// </summary>
        public void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            Log.Trace("[NotifyOnConnectionStatusUpdates]");

            OnConnectionStatus?.Invoke(status);
            SendCurrentState();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");

            OnSettingsUpdated?.Invoke(settings);
            SendCurrentState();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// Link notifications pass through without a state push, unlike the other forwarded events.
        /// </summary>
        private void NotifyOnSendSamlLink(string url)
        {
            Log.Trace("[NotifyOnSendSamlLink]");

            OnSendSamlLink?.Invoke(url);
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");

            OnSendWeblink?.Invoke(url);
        }
    }
}
