/*
 * Runs the client's main polling loop: a state machine that moves between idle, setup, profile and
 * profile-switch states, and keeps one SessionLogic per stored profile. Start calls Process on
 * every tick, sleeping LogicTimeout between ticks, until Shutdown or the shutdown event clears
 * _keepRunning. Handlers for status-provider and secure-storage events mostly put a state in the
 * single _queuedState slot, and the next tick applies it before the active state runs. The states
 * are built with this instance, so they can call back into ProcessSetup, ProcessProfile,
 * ProcessSwitchProfile, PrepareState and DiscardState. Assigning CurrentSessionLogic always raises
 * OnSessionSettingsProviderUpdated, so listeners follow the active session.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Resources;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Extensions;
using Shared.Utility.Version;
using Os = Shared.Client.DeviceClaims.Os;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic
{
    /// <summary>
    /// The constructor hands this same instance to the status provider as its session settings
    /// fetcher and to the Setup component.
    /// </summary>
    public class BusinessLogic : IStateLogic, ISessionSettingsFetcher, IProfileHandler
    {
        /// <summary>
        /// Raised on every assignment to CurrentSessionLogic, including assignments of null or of
        /// the same session.
        /// </summary>
        public event SessionSettingsProviderUpdatedDelegate OnSessionSettingsProviderUpdated;
        /// <summary>
        /// Holds at most one session per profile ExtractedId, because AddProfile and
        /// CreateSessionLogic skip ids already present. List order matters: the first entry becomes
        /// current after a reload or after the current profile is cleared.
        /// </summary>
        private readonly List<SessionLogic> _sessionLogics = new List<SessionLogic>();

        /// <summary>
        /// Also checked by ProcessSetup, so a shutdown during setup keeps the logic from moving on
        /// to ProfileState.
        /// </summary>
        private bool _keepRunning = true;
        /// <summary>
        /// Read only when a session is created, so changing it affects later sessions and not
        /// existing ones.
        /// </summary>
        private bool _shouldAutoLogin = true;
        
        private readonly SetupLogic _setupLogic;
        private readonly SessionLogicFactory _sessionLogicFactory;
        private readonly StatusProvider _statusProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;

        private readonly Components.Setup.Setup _setup;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep between ticks, so a shutdown can take up to one
        /// Process call plus this wait to end the loop.
        /// </summary>
        private readonly int _processLoopWait;

        private SessionLogic _currentSessionLogic;
        private IInternalState _internalState;
        /// <summary>
        /// Holds a single pending state. A later QueueState call overwrites it, unless the pending
        /// state is a SwitchProfileState.
        /// </summary>
        private IInternalState _queuedState;
        /// <summary>
        /// Set when a secure-storage reload had to be deferred. ReloadProfiles clears it only after
        /// a full reload in SetupState.
        /// </summary>
        private bool _profilesNeedReload;


        private Os OsInformation => _systemInformationProvider.OsInformation;

        private SessionLogic CurrentSessionLogic
        {
            get => _currentSessionLogic;
            set
            {
                _currentSessionLogic = value;
                OnSessionSettingsProviderUpdated?.Invoke(CurrentSessionLogic);
            }
        }

        public BusinessLogic(StatusProvider statusProvider,
            SetupLogicFactory setupLogicFactory,
            SessionLogicFactory sessionLogicFactory,
            ISystemInformationProvider systemInformationProvider,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            bool waitForReady = true)
        {
            // Gives UpdateInternalState a current state whose DoTransition it can call at the end
            // of the constructor.
            _internalState = new IdleState(this);
            _sessionLogicFactory = sessionLogicFactory;
            _statusProvider = statusProvider;
            _systemInformationProvider = systemInformationProvider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _processLoopWait = settingsManager.TimeoutSettings.LogicTimeout;
            _setup = new Components.Setup.Setup(settingsManager, secureStorage, this);

            _setupLogic = setupLogicFactory.CreateSetupLogic(_setup);
            _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;

            statusProvider.SessionSettingsFetcher = this;
            statusProvider.SetupLogic = _setupLogic;
            // The setup is read once here, and the flags are copied from the settings manager so
            // the UI starts with the persisted values.
            statusProvider.AppSettings = new AppSettings(_setupLogic.RetrieveSetup())
            {
                AutoStart = settingsManager.AutoStart,
                AutoSaml = settingsManager.AutoSaml,
                KeepCredentials = settingsManager.KeepCredentials,
                PinCaching = settingsManager.PinCaching,
                ClientType = statusProvider.ClientType,
            };

            statusProvider.OnReady += HandleOnReady;
            statusProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            statusProvider.OnCleanUpState += HandleOnCleanUpState;
            statusProvider.OnSystemInformationInvoked += HandleOnSystemInformationInvoked;
            statusProvider.OnPortalBannerShown += HandlePortalBannerShown;
            statusProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            statusProvider.OnWipeData += HandleOnWipeData;
            statusProvider.OnResume += HandleResume;
            statusProvider.OnSuspend += HandleSuspend;
            statusProvider.OnShutdown += HandleOnShutdown;
            statusProvider.OnLogout += HandleLogout;
            statusProvider.OnSwitchProfile += HandleSwitchProfile;
            statusProvider.OnRemoveProfile += HandleRemoveProfile;

            _secureStorage.OnReload += HandleOnSecureStorageReload;

            // With waitForReady the logic idles until the UI sends OnReady. Without it, setup
            // starts at once and auto-login is turned off.
            UpdateInternalState(waitForReady ? new IdleState(this) : new SetupState(this), true);

            if (!waitForReady) {
                _shouldAutoLogin = false;
            }
        }

        /// <summary>
        /// Disposes every session before Shutdown, so Shutdown's ReleaseProcess call reaches a
        /// session that has already been disposed.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");

            foreach (var sessionLogic in _sessionLogics)
            {
                sessionLogic.Dispose();
            }
            Shutdown();
            _setupLogic.Dispose();
            
            _statusProvider.OnReady -= HandleOnReady;
            _statusProvider.OnShutdown -= HandleOnShutdown;
            _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
            _statusProvider.OnWipeData -= HandleOnWipeData;

            Log.Debug("Dispose completed");
        }

        public void Shutdown()
        {
            _keepRunning = false;
            CurrentSessionLogic?.ReleaseProcess();
        }

        /// <summary>
        /// Blocks the calling thread until _keepRunning becomes false. Each tick reads the time
        /// since start, processes, then sleeps.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info("ApplicationVersion: " + ApplicationVersion.Current()?.Version);
            Log.Info("OSInformation: " + OsInformation.Name + " " + OsInformation.Version);
            Log.Info($"RuntimeVersion: {Environment.Version}");
            Log.Info($"Hostname: {Environment.MachineName} DNSHostname: {System.Net.Dns.GetHostName()}");

            while (_keepRunning)
            {
                var timeInSecondsSinceStart = Time.GetTimeInSecondsSinceStart();

                Process(timeInSecondsSinceStart);

                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// Applies the queued state first, so a state queued by an event handler takes effect on
        /// the next tick. An InvalidOperationException from the active state is dropped and the
        /// loop keeps going; any other exception leaves Start.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();
            try
            {
                _internalState.Process(currentTime);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// A deferred profile reload runs here first, while the state is SetupState, so it does the
        /// full rebuild. The logic stays in setup until _setupLogic.Process reports true.
        /// </summary>
        public void ProcessSetup(Time currentTime)
        {
            if (_profilesNeedReload)
            {
                ReloadProfiles();
            }
            if (!_setupLogic.Process(currentTime) || !_keepRunning)
            {
                return;
            }
            UpdateInternalState(new ProfileState(this));
        }

        public void ProcessProfile(Time currentTime)
        {
            CurrentSessionLogic?.Process(currentTime);
        }

        /// <summary>
        /// A null profile means the current session is removed and the first remaining session, if
        /// any, takes its place. ProfileState is queued only if setup has finished and a session
        /// exists, which is what NotifyNewState relies on. UpdateToQueuedState already cleared the
        /// pending SwitchProfileState, so this queue call is not ignored.
        /// </summary>
        public void ProcessSwitchProfile(Time currentTime, Components.Profiles.Profile profile)
        {
            Log.Info("Switching profile to " + profile?.Name + ".");
            CurrentSessionLogic = FindNewSessionLogic(currentTime, profile);
            // Persists the choice, or null when no session is left.
            _settingsManager.Profile = CurrentSessionLogic?.ProfileId;

            var name = CurrentSessionLogic?.Profile?.Name;
            // A profile that was suspended when another one was selected is resumed when it is
            // switched back to.
            if (CurrentSessionLogic?.IsSuspended ?? false)
            {
                Log.Info("Resuming profile " + name + ".");
                CurrentSessionLogic.Resume();
            }

            QueueState(_setupLogic.HasFinished && CurrentSessionLogic != null ? new ProfileState(this) : new SetupState(this));

            NotifyNewState();
            Log.Info("Switched to profile " + name + ".");
        }

        /// <summary>
        /// Cases: null removes the current session. A new id reuses or creates its session and
        /// suspends the current one. For example, with A current, selecting B suspends A, keeps A
        /// in the list and returns B.
        /// </summary>
        private SessionLogic FindNewSessionLogic(Time currentTime, Components.Profiles.Profile profile)
        {
            if (profile == null)
            {
                RemoveProfile(CurrentSessionLogic);
                return _sessionLogics.FirstOrDefault();
            }

            if (!TryFetchFromProfile(profile, out var sessionLogic))
            {
                sessionLogic = CreateSessionLogic(profile);
            }

            if (CurrentSessionLogic == null)
            {
                return sessionLogic;
            }

            // The current session is removed before creating, because CreateSessionLogic would
            // otherwise return the existing session for that id. Selecting the current profile
            // again therefore gives it a fresh session.
            if (sessionLogic.Profile.ExtractedId == CurrentSessionLogic.Profile.ExtractedId) {
                RemoveProfile(CurrentSessionLogic);
                return CreateSessionLogic(profile);
            }

            Log.Info("Suspending the current profile.");
            CurrentSessionLogic.Suspend(false);
            // Gives the suspended session one processing pass before the current state is sent
            // out.
            CurrentSessionLogic.Process(currentTime);
            _statusProvider.SendCurrentState();
            return sessionLogic;
        }

        public void PrepareState(IInternalState internalState)
        {
            Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");
            // && binds tighter than ||. The state is sent for ProfileState, or for SetupState when
            // no setup has been created and no migration is pending.
            if (internalState is SetupState && !_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate || internalState is ProfileState)
            {
                _statusProvider.SendCurrentState();
            }
        }

        public void DiscardState(IInternalState internalState)
        {
            Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
            // ReloadProfiles acts on whatever _internalState holds at that moment, so it either
            // rebuilds the sessions or queues setup.
            if (internalState is ProfileState && _profilesNeedReload)
            {
                ReloadProfiles();
            }
        }

        /// <summary>
        /// For example, queuing SetupState and then ProfileState in one tick applies only
        /// ProfileState. A pending SwitchProfileState is never replaced.
        /// </summary>
        private void QueueState(IInternalState queuedState)
        {
            if (_queuedState is SwitchProfileState)
            {
                Log.Debug("Ignoring queuing state");
                return;
            }

            Log.Debug("Queuing state '" + queuedState.PrintClassName() + "'");
            _queuedState = queuedState;
        }

        private void UpdateToQueuedState()
        {
            // The slot is cleared even when DoTransition refuses the state, so a refused queued
            // state is dropped and not retried.
            if (_queuedState == null) return;
            Log.Debug($"Queued state ['{_queuedState}']");
            UpdateInternalState(_queuedState);
            _queuedState = null;
        }

        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            // The current state decides whether the move is allowed. If it refuses, neither the
            // state nor the UI status changes.
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (!updateUi)
            {
                return;
            }

            NotifyNewState();
        }

        private void NotifyNewState()
        {
            // In ProfileState the session's own status is reported, so a current session must
            // exist whenever ProfileState is active.
            _statusProvider.ConnectionStatus = _internalState is ProfileState ? CurrentSessionLogic.ConnectionStatus : _internalState.ConnectionStatus;
        }

        private void HandleOnReady(ReadyParams readyParams)
        {
            // The stored blob is applied only before setup has started or during a switch. In any
            // other state the UI just gets the current state again.
            if (_internalState is IdleState or SwitchProfileState)
            {
                if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
                {
                    Log.Info("Received storage blob from the UI.");
                    _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                    if(_settingsManager.Profile != null)
                    {
                        // Reselects the stored profile in setup logic, with no pending login
                        // action attached.
                        _setupLogic.SetProfile(_settingsManager.Profile, null);
                    }

                    _statusProvider.AppSettings.AutoSaml = _settingsManager.AutoSaml;
                    _setup.DisplayName = _settingsManager.DisplayName;
                    _statusProvider.AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                    // Turning off the intro message also counts as the portal banner having been
                    // shown.
                    if (_statusProvider.AppSettings.NoIntroMessage)
                    {
                        _statusProvider.SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                    }
                }

                QueueState(new SetupState(this));
            }
            else
            {
                _statusProvider.SendCurrentState();
            }

            // Updated in both branches, so sessions created later use the UI's choice.
            _shouldAutoLogin = readyParams.AutoLogin;
        }

        private void HandleOnCleanUpState()
        {
            // Drops a pending state, including a pending profile switch.
            _queuedState = null;
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            // When running as a service, settings sent from the UI are not written to the settings
            // manager.
            if (_settingsManager.IsService)
                return;

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning off PIN caching removes the stored PIN, but only when the selected profile
            // uses a certificate identity provider.
            if (!settings.PinCaching)
            {
                (SelectedProfile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate?.RemoveCertificatePin();
            }
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            CurrentSessionLogic?.ReleaseProcess();
        }

        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// The version is only logged. The host is kept separately in AppSettings.
        /// </summary>
        private void HandleOnSystemInformationInvoked(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            _statusProvider.AppSettings.BrowserHost = host;
        }

        private void HandleSuspend()
        {
            CurrentSessionLogic?.Suspend(false);
        }

        private void HandleResume()
        {
            CurrentSessionLogic?.Resume();
        }

        private void HandleLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
            // A reload that was deferred while the user was logged in runs once the logout has
            // gone through.
            if (_profilesNeedReload)
            {
                ReloadProfiles();
            }
        }

        private void HandlePortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        private void HandleOnSecureStorageReload()
        {
            _profilesNeedReload = true;
            // The reload waits while a session is active. If CurrentSessionLogic is null, null !=
            // Idle holds, so in ProfileState it waits too. The flag is then handled on logout, in
            // DiscardState or in ProcessSetup.
            if (_internalState is ProfileState && CurrentSessionLogic?.ConnectionStatus != ConnectionStatus.Idle)
            {
                Log.Debug("Queuing profile reload as user is logged in.");
            }
            else
            {
                ReloadProfiles();
            }
        }

        /// <summary>
        /// Ignored while idle or while a profile switch is queued. autoLogin defaults to false, so
        /// calls without an argument, such as the one from ReloadProfiles, turn auto-login off.
        /// </summary>
        private void HandleOnSetupWillBeUpdated(bool autoLogin = false)
        {
            if (_internalState is IdleState || (_queuedState is SwitchProfileState)) return;
            if (_internalState is not SetupState) QueueState(new SetupState(this));
            _shouldAutoLogin = autoLogin;
        }

        private void HandleRemoveProfile(string id)
        {
            // Ids are matched with ProfileId here, while the other lookups match on
            // Profile.ExtractedId.
            var sessionLogic = _sessionLogics.Find(sessionLogic => sessionLogic.ProfileId == id);
            if (sessionLogic == null)
            {
                Log.Warn($"Profile {id} not found.");
                return;
            }

            var isCurrent = CurrentSessionLogic?.ProfileId == id;
            var action = CurrentSessionLogic?.ActionCenter.GetPendingConsumerActions().FindFirstLoginAction();
            // A pending first-login action on the current session sends the removal through setup
            // logic together with that action.
            if (action != null && isCurrent)
            {
                _setupLogic.RemoveProfile(id, action);
                return;
            }

            if (isCurrent)
            {
                // Queues a switch to null. ProcessSwitchProfile then removes the current session
                // and falls back to the first remaining one.
                SelectedProfile = null;
                return;
            }

            // A session that is not current is removed at once.
            RemoveProfile(sessionLogic);
        }

        private void HandleSwitchProfile(string id)
        {
            // The exception reaches the status provider's caller. It is not thrown inside
            // Process's catch.
            if (_internalState is SwitchProfileState || _queuedState is SwitchProfileState)
            {
                Log.Warn("Failed to switch profile because there is already one in progress.");
                throw new InvalidOperationException("Profile switch already in progress.");
            }
            // With a pending first-login action, the switch goes through setup logic together with
            // that action. Otherwise Setup is told directly.
            var action = CurrentSessionLogic?.ActionCenter.GetPendingConsumerActions().FindFirstLoginAction();

            if (action != null)
            {
                _setupLogic.SetProfile(id, action);
            }
            else
            {
                _setup.SetProfile(id);
            }

        }

        /// <summary>
        /// Setting this does not switch at once. It releases the current session and queues a
        /// SwitchProfileState, which the next tick applies. Setting null with no current session,
        /// or the same ExtractedId, does nothing.
        /// </summary>
        public Components.Profiles.Profile SelectedProfile
        {
            get => CurrentSessionLogic?.Profile;
            set
            {
                if (CurrentSessionLogic?.Profile.ExtractedId == value?.ExtractedId)
                {
                    return;
                }

                Log.Debug("Switching to profile " + value?.Name);
                CurrentSessionLogic?.ReleaseProcess();

                QueueState(new SwitchProfileState(this, value));
            }
        }

        public IEnumerable<ProfileMetaDataContract> Profiles
        {
            // Builds a new list on each read, one entry per session in list order.
            get => _sessionLogics.Select(sessionLogic =>
            {
                var profile = sessionLogic.Profile;
                return new ProfileMetaDataContract
                {
                    Id = profile.ExtractedId,
                    Name = profile.Name,
                    State = GetSessionState(sessionLogic),
                    Server = profile.ControllerUrl.Url.ToString(),
                    Idp = profile.IdentityProvider.Name
                };
            }).ToList();
        }

        private static SessionState GetSessionState(SessionLogic sessionLogic)
        {
            // Suspension takes precedence over the connection status, so a suspended session
            // reports Suspended even if it is still connected.
            if (sessionLogic.IsSuspended)
            {
                return SessionState.Suspended;
            }

            return sessionLogic.ConnectionStatus == ConnectionStatus.Idle ? SessionState.Idle : SessionState.Active;
        }

        /// <summary>
        /// Profiles not in the given set are left in place. New ids get a session, and unchanged
        /// ones are skipped.
        /// </summary>
        public void SetProfiles(IEnumerable<Components.Profiles.Profile> profiles)
        {
            foreach (var profile in profiles)
            {        
                if (!TryFetchFromProfile(profile, out var fetchedSessionLogic))
                {
                    CreateSessionLogic(profile);
                    continue;
                }

                if (!fetchedSessionLogic.Profile.NeedsUpdate(profile))
                {
                    continue;
                }
                // The old session is removed before creating the new one, because
                // CreateSessionLogic would otherwise find and return it.
                _sessionLogics.Remove(fetchedSessionLogic);
                var sessionLogic = CreateSessionLogic(profile);
                // With no current session there is nothing to repoint.
                if (CurrentSessionLogic?.Profile.ExtractedId == profile.ExtractedId)
                {
                    CurrentSessionLogic = sessionLogic;
                }
                // Disposed only after CurrentSessionLogic has been repointed, so the event
                // listeners get the new session.
                fetchedSessionLogic.Dispose();
            }
        }

        private bool TryFetchFromProfile(Components.Profiles.Profile profile, out SessionLogic sessionLogic)
        {
            // A null profile finds a session only when some session's ExtractedId is also null.
            sessionLogic = _sessionLogics.Find(candidate => candidate.Profile.ExtractedId == profile?.ExtractedId);
            return sessionLogic != null;
        }

        private void AddProfile(SessionLogic sessionLogic)
        {
            if (TryFetchFromProfile(sessionLogic.Profile, out _))
            {
                return;
            }
            _sessionLogics.Add(sessionLogic);
        }

        /// <summary>
        /// Looks the session up again by id, so null or unknown sessions are only logged.
        /// CurrentSessionLogic is not changed here; callers handle it.
        /// </summary>
        private void RemoveProfile(SessionLogic sessionLogic)
        {
            Log.Info($"Removing profile {sessionLogic?.Profile?.Name}.");
            if (!TryFetchFromProfile(sessionLogic?.Profile, out var fetchedSessionLogic))
            {
                Log.Info("Could not find the profile.");
                return;
            }

            _sessionLogics.Remove(fetchedSessionLogic);
            _setup.RemoveProfile(fetchedSessionLogic.ProfileId);
            fetchedSessionLogic.Dispose();
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// An existing session is returned as it is. A new one takes the current _shouldAutoLogin
        /// value.
        /// </summary>
        private SessionLogic CreateSessionLogic(Components.Profiles.Profile profile)
        {
            if (TryFetchFromProfile(profile, out var sessionLogic))
            {
                Log.Warn($"Profile '{profile.Name}' already exists ");
                return sessionLogic;
            }
            Log.Info($"Creating session for profile {profile.Name}.");
            sessionLogic = _sessionLogicFactory.Create(profile, _shouldAutoLogin);
            AddProfile(sessionLogic);
            return sessionLogic;
        }

        /// <summary>
        /// Needs a selected profile. The updated profile is stored as JSON under its ExtractedId.
        /// </summary>
        public void UpdateIdentityProvider(IdentityProviders.IdentityProvider provider)
        {
            SelectedProfile.UpdateIdentityProvider(provider);
            _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
        }

        /// <summary>
        /// The switch to null is only queued, while the removal happens now. When the switch runs,
        /// its own RemoveProfile finds nothing and the first remaining session becomes current.
        /// </summary>
        public void ClearProfile()
        {
            SelectedProfile = null;
            RemoveProfile(CurrentSessionLogic);
        }

        private void ReloadProfiles()
        {
            // Outside SetupState the reload cannot run yet. SetupState is queued, auto-login is
            // turned off, the current session is released, and the flag stays set so ProcessSetup
            // repeats the reload.
            if (_internalState is not SetupState)
            {
                HandleOnSetupWillBeUpdated();
                CurrentSessionLogic?.ReleaseProcess();
                return;
            }
            Log.Info("Reloading profiles.");
            foreach (var sessionLogic in _sessionLogics)
            {
                sessionLogic.ReleaseProcess();
                sessionLogic.Dispose();
            }
            _sessionLogics.Clear();
            // All sessions are dropped, while the reloaded storage is kept; ReInitialize is
            // expected to rebuild the sessions through SetProfiles, and the first one becomes
            // current.
            _setupLogic.ReInitialize();
            // Null when the rebuild produced no sessions. The setter then reports null to the
            // event listeners.
            CurrentSessionLogic = _sessionLogics.FirstOrDefault();
            _settingsManager.Profile = CurrentSessionLogic?.ProfileId;
            _profilesNeedReload = false;
        }
    }
}
