/*
 * Tracks client profile setup state: user approval, display name, the selected profile and a list
 * of stored profile ids and names. Plain settings go through the settings manager, while each
 * profile is kept as JSON in secure storage under its extracted id. Preload reads approval, name
 * and the metadata list; SetProfile selects a stored profile by id; StoreProfile builds a new
 * profile, renames it on a name clash, persists and selects it, then refreshes the list. Stored
 * profiles that fail to parse are logged or skipped instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using ControllerUrl = Shared.Client.Logic.Components.Controller.Types.ControllerUrl;
using Shared.Debug;

namespace Shared.Client.Logic.Profile
{
    public class Setup
    {
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;

        public bool Loading = true;

        /// <summary>
        /// True only after approval is given and a profile is selected; clearing the profile makes
        /// it false again.
        /// </summary>
        public bool Created => UserApproval && SelectedProfile != null;

        public bool UserApproval { get; private set; }

        private string? _displayName;

        public string DisplayName
        {
            // Returns an empty string until a name is set, so callers never see null.
            get => _displayName ?? "";
            set => _displayName = value;
        }

        public Profile? SelectedProfile { get; private set; }

        public List<ProfileMetaDataContract>? ProfileMetaDataList { get; private set; }

        public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        public void ClearProfile() => SelectedProfile = null;

        public void AcceptUserApproval()
        {
            UserApproval = true;
            _settingsManager.HasUserApproval = true;
        }

        public void UpdateDisplayName(string displayName)
        {
            DisplayName = displayName;
            _settingsManager.DisplayName = displayName;
        }

        /// <summary>
        /// Requires a selected profile, otherwise the dereference throws; the updated profile
        /// overwrites its stored JSON under the same extracted id.
        /// </summary>
        public void UpdateIdentityProvider(IdentityProvider? provider)
        {
            SelectedProfile!.UpdateIdentityProvider(provider);
            _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile!.ToJsonString());
        }

        /// <summary>
        /// Fills ProfileMetaDataList, which stays null until this or StoreProfile runs; profiles
        /// that cannot be parsed are left out of the list.
        /// </summary>
        public void Preload()
        {
            UserApproval = _settingsManager.HasUserApproval;
            DisplayName = _settingsManager.DisplayName;
            ProfileMetaDataList = FetchAllProfiles()
                .Select(p => new ProfileMetaDataContract { Id = p.ExtractedId, Name = p.Name }).ToList();
        }

        /// <summary>
        /// Returns null when storage has nothing for the id; parse exceptions from CreateFromJson
        /// are not caught here and reach the caller.
        /// </summary>
        private Profile? FetchProfile(string id)
        {
            var profile = _secureStorage.LoadProfile(id);
            if (profile == null)
            {
                Log.Info($"Failed to find profile with ID '{id}'.");
                return null;
            }

            return Profile.CreateFromJson(profile);
        }

        /// <summary>
        /// When the id is missing or its JSON fails with one of the listed exceptions, the
        /// previously selected profile stays selected.
        /// </summary>
        public void SetProfile(string id)
        {
            try
            {
                var profile = FetchProfile(id);

                if (profile != null)
                {
                    SelectedProfile = profile;
                }
            }
            catch (Exception ex) when (ex is ArgumentNullException or FormatException or Url.UrlException or NotSupportedException)
            {
                Log.Error($"Restore invalid profile. {ex.Message}.");
            }
        }

        public void RemoveProfile(string id)
        {
            _secureStorage.RemoveProfile(id);
        }

        /// <summary>
        /// Drops blank entries and entries whose JSON throws one of the four listed exceptions, so
        /// the result can be shorter than the id list.
        /// </summary>
        private IList<Profile> FetchAllProfiles()
        {
            var ids = _secureStorage.FetchProfileIds();

            Profile? HandleProfileException(String x)
            {
                try
                {
                    return Profile.CreateFromJson(x);
                }
                catch (Exception e) when (e is ArgumentNullException or FormatException or Url.UrlException or NotSupportedException)
                {
                    return null;
                }
            }

            return ids
                .Select(id => _secureStorage.LoadProfile(id))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => HandleProfileException(s!))
                .Where(s => s != null)
                .ToList()!;
        }

        /// <summary>
        /// The settings manager records the new id only after the storage write succeeds; on one of
        /// the three caught exceptions the error is logged and nothing is stored or selected.
        /// </summary>
        private void SafeStoreProfile(Profile newProfile)
        {
            try
            {
                var existingProfiles = FetchAllProfiles();

                RenameIfExists(newProfile, existingProfiles);
                var newProfileId = newProfile.ExtractedId;

                _secureStorage.StoreProfile(newProfileId, newProfile.ToJsonString());

                SelectedProfile = newProfile;
                _settingsManager.Profile = newProfileId;
            }
            catch (Exception ex) when (ex is ArgumentNullException or FormatException or Url.UrlException)
            {
                Log.Error($"Restore invalid profile. {ex.Message}.");
            }
        }

        /// <summary>
        /// A profile with the same extracted id never counts as a clash. Example: "Home" exists, so
        /// try 0 appends "-1"; if "Home-1" also exists, try 1 matches the digit suffix and replaces
        /// "-1" with "-2". Recursion stops once tryNumber exceeds 8, so a name can stay duplicated.
        /// </summary>
        private void RenameIfExists(Profile newProfile, IList<Profile> existingProfiles, int tryNumber = 0)
        {
            if (!existingProfiles.Any(existingProfile =>
                    existingProfile.Name == newProfile.Name && existingProfile.ExtractedId != newProfile.ExtractedId)
                || tryNumber > 8)
            {
                return;
            }

            if (Regex.IsMatch(newProfile.Name, ".*-[0-9]$"))
            {
                newProfile.Name = newProfile.Name.Replace($"-{tryNumber}", $"-{tryNumber + 1}");
            }
            else
            {
                newProfile.Name += "-1";
            }

            RenameIfExists(newProfile, existingProfiles, tryNumber + 1);
        }

        public void StoreProfile(string name, ControllerUrl controllerUrl, IdentityProvider? identityProvider,
            string? newCertificate)
        {
            // Set before the profile is built so the default remember-me value is saved with it.
            if (identityProvider is IRememberMe rememberMe)
            {
                rememberMe.RememberMe = _settingsManager.DefaultRememberMe;
            }

            SafeStoreProfile(new Profile(name, controllerUrl, identityProvider));

            // The certificate is keyed by the controller's host, so profiles sharing a host share
            // it.
            if (newCertificate != null)
            {
                _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, newCertificate);
            }

            // Stored credentials are removed only when the client is neither a service nor web.
            if (!_settingsManager.IsService && !_settingsManager.IsWeb)
            {
                _secureStorage.RemoveCredentials();
            }

            // Reloaded from storage so the list includes the new, possibly renamed profile.
            ProfileMetaDataList = FetchAllProfiles().Select(profile =>
                new ProfileMetaDataContract { Id = profile.ExtractedId, Name = profile.Name }).ToList();
        }

        /// <summary>
        /// Returns the first parsed profile matching both URL and provider name; each stored
        /// profile is assumed to have an identity provider.
        /// </summary>
        public Profile? FindProfile(Uri controllerUrl, string identityProviderName)
        {
            var profiles = FetchAllProfiles();
            foreach (var profile in profiles)
            {
                if (profile.ControllerUrl.Url.Equals(controllerUrl)
                    && profile.IdentityProvider!.Name == identityProviderName)
                {
                    return profile;
                }
            }

            return null;
        }

        public void ClearRememberMe()
        {
            // Requires a selected profile; providers without IRememberMe are left unchanged and
            // not re-stored.
            var provider = SelectedProfile!.IdentityProvider;
            if (provider is IRememberMe rememberMe)
            {
                rememberMe.RememberMe = false;
                UpdateIdentityProvider(provider);
            }
        }
    }
}
