using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Profile
{
    /// <summary>
    /// Queues setup changes as tasks that run one at a time, on the thread that calls Process. The
    /// awaiters returned here finish only after Process runs their task.
    /// </summary>
    public class SetupLogic
    {
        public delegate void SetupUpdated();

        public delegate void SetupWillBeUpdated(bool autoLogin = false);

        public event SetupWillBeUpdated? OnSetupWillBeUpdated;
        public event SetupUpdated? OnSetupUpdated;

        public event Action<Exception>? OnCreateProfileError;

        public bool WillMigrate { get; private set; }

        private readonly Queue<Task> _taskProcessingQueue = new();

        private readonly Setup _currentSetup;
        private readonly ISettingsManager _settingsManager;
        private readonly IControllerLoginApi _controllerLoginApi;

        private readonly Timeout _headlessRetryTimeout;

        public SetupLogic(ISettingsManager settingsManager, ISecureStorage secureStorage,
            IControllerLoginApi controllerLoginApi)
        {
            _settingsManager = settingsManager;
            _currentSetup = new Setup(settingsManager, secureStorage);
            _controllerLoginApi = controllerLoginApi;
            // Spaces out setup retries in service or web mode. It is reset once a profile is
            // created.
            _headlessRetryTimeout = new TimeoutIncreasing(1, 30, Timeout.Behavior.Inactive);
        }

        public Setup RetrieveSetup()
        {
            _currentSetup.Preload();
            var profiles = _currentSetup.ProfileMetaDataList!.Select(p => p.Id).ToList();
            var storedProfileId = _settingsManager.Profile;

            if (profiles.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
            }
            else
            {
                // If the remembered profile ID is no longer stored, the first profile becomes the
                // remembered one.
                if (!profiles.Contains(storedProfileId))
                {
                    var candidate = profiles.First();
                    _settingsManager.Profile = candidate;
                    storedProfileId = candidate;
                }

                _currentSetup.SetProfile(storedProfileId);
            }

            OnSetupWillBeUpdated?.Invoke();
            return _currentSetup;
        }

        /// <summary>
        /// Collects valid default-profile URLs plus the legacy controller URL, then queues one
        /// CreateProfile for each of them.
        /// </summary>
        private void InitializeSetup()
        {
            var urls = new List<string>();

            var stored = _settingsManager.DefaultProfiles;
            var url = _settingsManager.ControllerUrl;

            if (stored != null && stored.Any())
            {
                foreach (var profile in stored)
                {
                    if (CheckProfile(profile) != null)
                    {
                        urls.Add(profile);
                    }
                }
            }

            var legacy = UrlFormatter.GetUrlConfig(url);
            if (!string.IsNullOrEmpty(legacy))
            {
                urls.Add(url!.ToString());
            }

            if (!urls.Any())
            {
                Log.Info("No setup is stored.");
                return;
            }

            Log.Info("Found stored Controller URL.");
            WillMigrate = true;

            foreach (var profile in urls)
            {
                CreateProfile(profile);
            }
        }

        private static Uri? CheckProfile(string? url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            var legacy = UrlFormatter.GetUrlConfig(uri);
            if (string.IsNullOrEmpty(legacy))
            {
                Log.Info("No setup is stored.");
                return null;
            }

            return uri;
        }

        public TaskAwaiter AcceptUserApproval()
        {
            var task = new Task(() => { _currentSetup.AcceptUserApproval(); });

            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public void SetDisplayName(string? displayName)
        {
            if (!DisplayNameValidation.Validate(displayName, out var validatedName, out var errorMessage))
            {
                throw new ErrorMessageException(errorMessage!.Message);
            }

            _currentSetup.UpdateDisplayName(validatedName!);
            OnSetupUpdated?.Invoke();
        }

        public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
        {
            return _currentSetup.FindProfile(controllerUrl, identityProviderName);
        }

        public TaskAwaiter CreateProfile(string url, bool autoLogin = false)
        {
            // Fires straight away, before the queued task runs.
            OnSetupWillBeUpdated?.Invoke(autoLogin);
            var task = new Task(() =>
            {
                Log.Info("New Controller URL received.");
                try
                {
                    // Throws UrlException for an invalid URL. That exception is turned into
                    // ErrorMessageException carrying the user-friendly text.
                    var uri = UrlFormatter.ValidateControllerUrl(url, out UrlConfigContract urlConfig);

                    var controllerUrl = new Components.Controller.Types.ControllerUrl(uri, urlConfig.Spa);
                    // Controller state is cleared before a new controller is set up.
                    _controllerLoginApi.CleanUp();

                    _controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint,
                        urlConfig.IdentityProviderName,
                        out var chosenProvider, out var newCertificate);

                    // The default name is host plus provider, for example "vpn.example.com-Azure".
                    var profileName = urlConfig.ProfileName ?? $"{uri.Host}-{chosenProvider.Name}";

                    _currentSetup.StoreProfile(profileName, controllerUrl, chosenProvider, newCertificate);
                    _headlessRetryTimeout.Reset();
                }
                catch (Url.UrlException ex)
                {
                    OnCreateProfileError?.Invoke(ex);
                    Log.Info(ex.Message);
                    throw new ErrorMessageException(ex.UserFriendlyError);
                }
                catch (ErrorMessageException ex)
                {
                    OnCreateProfileError?.Invoke(ex);
                    // Both handlers fire OnCreateProfileError before rethrowing. The task then
                    // faults, and the exception is rethrown to whoever awaits the awaiter.
                    throw;
                }
            });

            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        public TaskAwaiter SetProfile(string profileId, ILoginAction? loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                // Selecting the profile that is already active leaves the controller state alone.
                if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
                {
                    return;
                }

                _controllerLoginApi.CleanUp();
                _currentSetup.SetProfile(profileId);
                _settingsManager.Profile = profileId;

                Log.Info($"Profile changed to {_currentSetup.SelectedProfile?.Name}");
            });

            _taskProcessingQueue.Enqueue(task);
            // Runs immediately, before the queued profile switch has run.
            loginAction?.SubmitWithLinks();

            return task.GetAwaiter();
        }

        public TaskAwaiter RemoveProfile(string profileId, ILoginAction loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();
                _currentSetup.RemoveProfile(profileId);
                _currentSetup.ClearProfile();
                // After removal this picks another stored profile, or falls back to
                // InitializeSetup when none are left.
                RetrieveSetup();
            });

            _taskProcessingQueue.Enqueue(task);
            loginAction.SubmitWithLinks();

            return task.GetAwaiter();
        }

        public bool Process(Time currentTime)
        {
            // Only one queued task runs per call. Exceptions are stored in the task rather than
            // thrown here.
            if (_taskProcessingQueue.Count > 0)
            {
                var task = _taskProcessingQueue.Dequeue();
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
            }
            else if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                // In service or web mode with an empty queue, setup is retried once each time the
                // timeout expires.
                if (!_headlessRetryTimeout.HasTimedOut(currentTime))
                {
                    return false;
                }

                _headlessRetryTimeout.ActivateTimeout(currentTime);
                RetrieveSetup();
            }

            if (_taskProcessingQueue.Count == 0)
            {
                _currentSetup.Loading = false;
                OnSetupUpdated?.Invoke();
            }

            // Returns true only when no work is queued and a profile is both approved and
            // selected.
            return _taskProcessingQueue.Count == 0 && _currentSetup.Created;
        }

        public void ReInitialize()
        {
            // Pending tasks are dropped, so their awaiters never finish.
            _taskProcessingQueue.Clear();

            _controllerLoginApi.CleanUp();
            _currentSetup.ClearProfile();
            InitializeSetup();
        }
    }
}
