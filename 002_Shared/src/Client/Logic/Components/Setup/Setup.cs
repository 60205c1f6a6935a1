using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup {
    /// <summary>
    /// Holds onboarding state: user approval, display name and the saved connection profiles kept
    /// in secure storage.
    /// </summary>
    public class Setup {
        /// <summary>
        /// Setup counts as complete only when approval has been given and a profile is selected.
        /// </summary>
        public bool Created => UserApproval && ProfileHandler.SelectedProfile != null;
        public bool UserApproval { get; private set; }
        public bool Loading { get; set; } = true;

        public IEnumerable<ProfileMetaDataContract> Profiles => ProfileHandler.Profiles;

        public Profile SelectedProfile => ProfileHandler.SelectedProfile;

        private IProfileHandler ProfileHandler { get; }

        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private string _displayName;

        public string DisplayName {
            // Never returns null, so callers can use it without a check.
            get => _displayName ?? "";
            set => _displayName = value;
        }


        public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage,
            IProfileHandler profileHandler) {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            ProfileHandler = profileHandler;
        }


        public void ClearProfile() {
            ProfileHandler.ClearProfile();
        }

        public void AcceptUserApproval() {
            UserApproval = true;
            _settingsManager.HasUserApproval = true;
        }

        public void UpdateDisplayName(string displayName) {
            DisplayName = displayName;
            _settingsManager.DisplayName = displayName;
        }

        public void UpdateIdentityProvider(IdentityProvider identityProvider) {
            if (SelectedProfile == null) {
                return;
            }

            ProfileHandler.UpdateIdentityProvider(identityProvider);
            // Persists the updated profile under its extracted ID, so the change survives a
            // restart.
            _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
        }

        /// <summary>
        /// Reads approval and display name from settings, then loads every stored profile that
        /// parses.
        /// </summary>
        public void Preload() {
            UserApproval = _settingsManager.HasUserApproval;
            DisplayName = _settingsManager.DisplayName;
            ProfileHandler.SetProfiles(FetchAllProfiles());
        }

        private Profile FetchProfile(string id) {
            var profileJson = _secureStorage.LoadProfile(id);
            if (profileJson == null) {
                Log.Info($"Failed to find profile with ID '{id}'.");
                return null;
            }

            return Profile.CreateFromJson(profileJson);
        }

        public void SetProfile(string id) {
            try {
                var newProfile = FetchProfile(id);
                if (newProfile != null) {
                    ProfileHandler.SelectedProfile = newProfile;

                    // If old-style credentials exist, they move to the selected profile's ID and
                    // are then removed. The move runs once, on the first selection after they are
                    // found.
                    if (!_secureStorage.HasLegacyCredentials()) {
                        return;
                    }

#pragma warning disable CS0618
                    var legacyCredentials = _secureStorage.FetchLegacyCredentials();
                    _secureStorage.StoreCredentials(legacyCredentials, id);
                    _secureStorage.RemoveLegacyCredentials();
#pragma warning restore CS0618
                }
            }
            catch (Exception e) when (
                e is ArgumentNullException
                or ErrorMessageException
                or FormatException
                or NotSupportedException
                or UrlException) {
                Log.Error($"Restore invalid profile (ID: {id}): {e.Message}.");
            }
        }

        public void RemoveProfile(string id) {
            _secureStorage.RemoveProfile(id);
        }

        private IList<Profile> FetchAllProfiles() {
            // A profile that fails to parse is logged and turned into null, then filtered out, so
            // one corrupt entry does not hide the rest.
            Profile HandleProfileException(string profileJson) {
                try {
                    return Profile.CreateFromJson(profileJson);
                }
                catch (Exception e) when (e is ArgumentNullException
                                              or ErrorMessageException
                                              or FormatException
                                              or NotSupportedException
                                              or UrlException) {
                    Log.Warn($"Failed to deserialize profile: {e.Message}. Disregarding profile.");
                    Log.Debug($"Profile JSON:\n{profileJson}");
                    return null;
                }
            }

            return _secureStorage.FetchProfileIds()
                .Select(id => _secureStorage.LoadProfile(id))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select<string, Profile>(HandleProfileException)
                .Where(s => s != null).ToList();
        }

        private void SafeStoreProfile(Profile newProfile) {
            try {
                var existingProfiles = FetchAllProfiles();
                // Renaming must happen before storing so the saved JSON carries the unique name.
                RenameIfExists(newProfile, existingProfiles);
                var id = newProfile.ExtractedId;
                _secureStorage.StoreProfile(id, newProfile.ToJsonString());
                _settingsManager.Profile = id;
                // Only in service mode does storing also select the new profile.
                if (_settingsManager.IsService) {
                    ProfileHandler.SelectedProfile = newProfile;
                }
            }
            catch (Exception e) when (e is ArgumentNullException or FormatException or UrlException) {
                Log.Error($"Restore invalid profile. {e.Message}.");
            }
        }

        /// <summary>
        /// Appends or bumps a numeric suffix until no other profile with a different ID has the
        /// same name. For example, "Work" becomes "Work-1", then "Work-2". It stops after nine
        /// renames even if a clash remains. The pattern matches only a single final digit, and
        /// Replace swaps every "-n" occurrence in the name, not just the suffix.
        /// </summary>
        private void RenameIfExists(Profile newProfile, IList<Profile> existingProfiles, int tryNumber = 0) {
            if (!existingProfiles.Any(existingProfile =>
                    existingProfile.Name == newProfile.Name && existingProfile.ExtractedId != newProfile.ExtractedId)
                || tryNumber > 8)
                return;

            if (Regex.IsMatch(newProfile.Name, ".*-[0-9]$")) {
                newProfile.Name =
                    newProfile.Name.Replace(string.Format("-{0}", tryNumber), string.Format("-{0}", tryNumber + 1));
            }
            else {
                newProfile.Name = newProfile.Name + "-1";
            }

            RenameIfExists(newProfile, existingProfiles, tryNumber + 1);
        }

        public Profile StoreProfile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider,
            string newCertificate) {
            // New sign-in providers start with the user's default remember-me setting.
            if (identityProvider is IRememberMe withRememberMe) {
                withRememberMe.RememberMe = _settingsManager.DefaultRememberMe;
            }

            var profile = new Profile(name, controllerUrl, identityProvider);
            SafeStoreProfile(profile);

            // The CA certificate is keyed by controller host, so profiles on the same host share
            // it.
            if (newCertificate != null) {
                _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, newCertificate);
            }

            // Reload from storage so the handler sees the stored, possibly renamed, profile.
            ProfileHandler.SetProfiles(FetchAllProfiles());
            return profile;
        }

        /// <summary>
        /// Returns the first stored profile whose controller URL and provider name both match, or
        /// null if none do.
        /// </summary>
        public Profile FindProfile(System.Uri controllerUrl, string identityProviderName) {
            var profiles = FetchAllProfiles();

            foreach (var profile in profiles) {
                if (profile.ControllerUrl.Url.Equals(controllerUrl) &&
                    profile.IdentityProvider.Name == identityProviderName) {
                    return profile;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns off remember-me in memory through the handler only. Nothing is written back to
        /// secure storage here.
        /// </summary>
        public void ClearRememberMe() {
            var identityProvider = SelectedProfile?.IdentityProvider;
            if (identityProvider is IRememberMe withRememberMe) {
                withRememberMe.RememberMe = false;
                ProfileHandler.UpdateIdentityProvider(identityProvider);
            }
        }
    }
}
