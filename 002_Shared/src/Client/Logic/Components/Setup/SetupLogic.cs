using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup
{
    /// <summary>
    /// Keeps the client's connection profiles. Profile changes are queued as tasks and run one
    /// after another, in the order they were queued, on the thread that calls Process.
    /// </summary>
    public class SetupLogic : IDisposable
    {
        public delegate void SetupUpdated();

        public delegate void SetupWillBeUpdated(bool autoLogin = false);

        private readonly Setup _currentSetup;
        private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();

        private readonly ISettingsManager _settingsManager;
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly Timeout _headlessRetryTimeout;

        public bool HasFinished { get; private set; } = false;
        public event SetupWillBeUpdated OnSetupWillBeUpdated;
        public event SetupUpdated OnSetupUpdated;
        public event Action<Exception> OnCreateProfileError;
        public bool WillMigrate { get; private set; }

        public SetupLogic(Setup setup,
            ISettingsManager settingsManager,
            IControllerLoginApi controllerLoginApi)
        {
            _currentSetup = setup;
            _settingsManager = settingsManager;
            _controllerLoginApi = controllerLoginApi;

            // Paces retries in service and web modes: the wait grows from 1 to 30, and the timer
            // starts inactive.
            _headlessRetryTimeout =
                new TimeoutIncreasing(1, 30, Timeout.Behavior.Inactive);

        }

        public void Dispose()
        {
            // Only the login API is cleaned up here; queued tasks are left unrun.
            _controllerLoginApi.CleanUp();
        }
        
        /// <summary>
        /// Loads the profiles and selects one. If the stored default id no longer exists, the first
        /// profile becomes the default and is saved back to settings.
        /// </summary>
        public Setup RetrieveSetup()
        {
            _currentSetup.Preload();
            var profileIds = _currentSetup.Profiles.Select(p => p.Id).ToList();
            var defaultProfile = _settingsManager.Profile;
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                // With no profiles yet, profiles are built from stored settings. The creation
                // tasks are only queued here, so Setup stays empty until Process runs.
                InitializeSetup();
            }
            else
            {
                if (!profileIds.Contains(defaultProfile))
                {
                    var newDefaultProfile = profileIds.First();
                    _settingsManager.Profile = newDefaultProfile;
                    defaultProfile = newDefaultProfile;
                }

                _currentSetup.SetProfile(defaultProfile);
            }

            OnSetupWillBeUpdated?.Invoke();
            return _currentSetup;
        }

        /// <summary>
        /// Gathers the valid stored default URLs, plus the stored controller URL if it has a URL
        /// config, and queues one create task for each. If there are none, WillMigrate stays false.
        /// </summary>
        private void InitializeSetup()
        {
            var profilesToCreate = new List<string>();
            var defaultProfiles = _settingsManager.DefaultProfiles;
            var controllerUrlFromSettings = _settingsManager.ControllerUrl;

            if (defaultProfiles != null && defaultProfiles.Any())
            {
                foreach (var profile in defaultProfiles)
                {
                    if (CheckProfile(profile) != null) profilesToCreate.Add(profile);
                }
            }

            if (!string.IsNullOrEmpty(UrlFormatter.GetUrlConfig(controllerUrlFromSettings)))
            {
                profilesToCreate.Add(controllerUrlFromSettings.ToString());
            }

            if (!profilesToCreate.Any())
            {
                Log.Info("No setup is stored.");
                return;
            }

            Log.Info("Found stored Controller URL.");

            WillMigrate = true;
            foreach (var profile in profilesToCreate)
            {
                CreateProfile(profile);
            }

            // Service and web modes do not pick a profile after migration. They rely on
            // RetrieveSetup during the headless retry.
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                return;
            }

            // Queued after the create tasks, so it runs once they have stored their profiles and
            // selects the last one.
            _taskProcessingQueue.Enqueue(new Task(() =>
            {
                if (_currentSetup.Profiles.Any())
                {
                    _currentSetup.SetProfile(_currentSetup.Profiles.Last().Id);
                }
            }));
        }

        /// <summary>
        /// Returns null for an empty string, for a URL that is not absolute, or for one without a
        /// URL config. Callers use it only as a pass or fail check.
        /// </summary>
        private static Uri CheckProfile(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            if (string.IsNullOrEmpty(UrlFormatter.GetUrlConfig(uri)))
            {
                Log.Info("No setup is stored.");
                return null;
            }

            return uri;
        }

        /// <summary>
        /// The returned awaiter completes only after Process has dequeued and run the task.
        /// </summary>
        public TaskAwaiter AcceptUserApproval()
        {
            var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public void SetDisplayName(string displayName)
        {
            // The validated, possibly normalized, name is stored instead of the raw input. An
            // invalid name throws and leaves the setup unchanged.
            if (!Profiles.DisplayNameValidation.Validate(displayName, out var validDisplayName, out var errorMessage))
            {
                throw new ErrorMessageException(errorMessage.Message);
            }

            _currentSetup.UpdateDisplayName(validDisplayName);
            OnSetupUpdated?.Invoke();
        }

        public Profiles.Profile FindProfile(Uri controllerUrl, string identityProviderName)
        {
            return _currentSetup.FindProfile(controllerUrl, identityProviderName);
        }

        public TaskAwaiter<Profiles.Profile> CreateProfile(string url, bool autoLogin = false)
        {
            // Listeners are notified when the task is queued, before the profile exists.
            OnSetupWillBeUpdated?.Invoke(autoLogin);
            var task = new Task<Profiles.Profile>(() =>
            {
                Log.Info("New Controller URL received.");
                try
                {
                    var controllerUri = UrlFormatter.ValidateControllerUrl(url, out var urlConfig);

                    var controllerUrl = new ControllerUrl(controllerUri, urlConfig.Spa);

                    // Clears any previous controller session before a new controller is
                    // initialized, so no state from the old controller carries over.
                    _controllerLoginApi.CleanUp();
                    _controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint,
                        urlConfig.IdentityProviderName, out var identityProvider, out var newCertificate);

                    // A name from the URL config wins. Otherwise the name is the host plus the
                    // provider, for example "ctl.example.com-Azure".
                    var name = urlConfig.ProfileName ?? controllerUri.Host + "-" + identityProvider.Name;

                    var profile = _currentSetup.StoreProfile(name, controllerUrl, identityProvider, newCertificate);
                    // A successful creation restarts the headless backoff from its shortest wait.
                    _headlessRetryTimeout.Reset();
                    return profile;
                }
                catch (UrlException e)
                {
                    OnCreateProfileError?.Invoke(e);
                    Log.Info(e.Message);
                    // URL errors are passed to listeners and then rethrown as a user-facing
                    // message. The exception ends up on the task and surfaces to whoever awaits
                    // it.
                    throw new ErrorMessageException(e.UserFriendlyError);
                }
                catch (ErrorMessageException e)
                {
                    OnCreateProfileError?.Invoke(e);
                    throw;
                }
            });

            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public void SetProfile(string profileId, ILoginAction loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                // Selecting the profile that is already active does nothing, so the current
                // session is kept.
                if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
                {
                    return;
                }

                _controllerLoginApi.CleanUp();

                _currentSetup.SetProfile(profileId);
                _settingsManager.Profile = profileId;
                Log.Info("Profile changed to " + _currentSetup.SelectedProfile?.Name + ".");
            });

            _taskProcessingQueue.Enqueue(task);

            // Login is submitted straight away, before the queued switch has run in Process.
            loginAction?.SubmitWithLinks(true, false);
        }

        public void RemoveProfile(string profileId, ILoginAction loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();
                _currentSetup.RemoveProfile(profileId);
                _currentSetup.ClearProfile();
                // Removing a profile clears the selection, then RetrieveSetup picks a new default
                // or re-initializes from settings.
                RetrieveSetup();
                Log.Info("Removing profile " + profileId + ".");
            });
            _taskProcessingQueue.Enqueue(task);
            loginAction?.SubmitWithLinks(true, false);
        }

        /// <summary>
        /// Runs every queued task on the caller's thread. Each task fires OnSetupUpdated, even if
        /// it threw. Returns true once the queue is empty and the setup has been created.
        /// </summary>
        public bool Process(Time currentTime)
        {
            if (_taskProcessingQueue.Count > 0)
            {
                // Tasks queued by a running task, such as those from RetrieveSetup, are drained in
                // this same loop.
                while (_taskProcessingQueue.TryDequeue(out var task))
                {
                    task.RunSynchronously();
                    OnSetupUpdated?.Invoke();
                }
            }
            else if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                // With nothing queued, headless modes retry loading the setup, each time after a
                // growing wait.
                if (!_headlessRetryTimeout.HasTimedOut(currentTime))
                {
                    return false;
                }

                _headlessRetryTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                RetrieveSetup();
            }

            if (_taskProcessingQueue.Count == 0 && _currentSetup.Loading)
            {
                _currentSetup.Loading = false;
                OnSetupUpdated?.Invoke();
            }

            HasFinished = _taskProcessingQueue.Count == 0 
                          && _currentSetup.Created;

            return HasFinished;
        }

        public void ReInitialize()
        {
            // Drops pending tasks without running them. Anyone awaiting those tasks never
            // completes.
            _taskProcessingQueue.Clear();
            _controllerLoginApi.CleanUp();
            InitializeSetup();
        }
    }
}
