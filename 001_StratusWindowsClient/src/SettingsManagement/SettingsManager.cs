/*
 * Exposes client preferences from the Application settings object and from a per-user registry Run
 * entry through ISettingsManager. Getters that read Application.Default first call
 * SetApplicationKey, and setters end in SaveApplicationSetting, which sets the key again and
 * saves, so each change is persisted at once. ControllerUrl and DefaultProfiles may hold text
 * encrypted with the shared secret; DecryptInstallerString tries to decrypt it, and on failure the
 * stored text is used as it is. AutoStart has no stored setting and comes only from whether the
 * Run registry key exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavio.Stratus.WindowsClient.Properties;
using Microsoft.Win32;
using Shared.Client;
using Shared.Cryptography;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Shared.Client.App.Interfaces;
using Windows.Shared.GlobalControllerSettings;

namespace Stratus.WindowsClient.SettingsManagement
{
    using Application = Torlavio.Stratus.WindowsClient.Properties.Application;

    public class SettingsManager : ISettingsManager
    {
        // Preferences

        internal static int LastPreMigration {
            get {
                SetApplicationKey();
                return Application.Default.LastPreMigration;
            }
            set {
                Application.Default.LastPreMigration = value;
                SaveApplicationSetting();
            }
        }

        internal static int LastPostMigration {
            get {
                SetApplicationKey();
                return Application.Default.LastPostMigration;
            }
            set {
                Application.Default.LastPostMigration = value;
                SaveApplicationSetting();
            }
        }

        public virtual Uri ControllerUrl {
            get {
                SetApplicationKey();
                string url = Application.Default.ControllerUrl;

                // An empty or malformed stored URL blanks the in-memory value and yields null;
                // this check runs on the stored text, before any decryption.
                if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute)) {
                    Application.Default.ControllerUrl = "";
                    return null;
                }

                string decrypted;
                // If decryption fails, the stored text is taken as a plain URL.
                if (DecryptInstallerString(url, out decrypted)) {
                    url = decrypted;
                }
                return new Uri(url);
            }
            set {
                string controllerUrl = "";
                if (value != null) {
                    controllerUrl = value.ToString();
                }
                Application.Default.ControllerUrl = controllerUrl;
                SaveApplicationSetting();
            }
        }

        /// <summary>
        /// A new TimeoutSettings is built on every access from four fixed values and two read from
        /// settings, so changes to those two settings appear on the next read.
        /// </summary>
        public virtual TimeoutSettings TimeoutSettings => new TimeoutSettings(
            25,
            10,
            100,
            Application.Default.RunScriptTimeout,
            5000,
            Application.Default.DeviceClaimsUpdateInterval
        );

        public virtual bool DefaultRememberMe {
            get {
                SetApplicationKey();
                return Application.Default.DefaultRememberMe;
            }
        }

        public LogLevel LogLevel {
            get {
                SetApplicationKey();
                var level = LogLevel.Info;
                try {
                    // Parsing ignores case, so stored text such as "info" or "INFO" matches the
                    // Info member.
                    Enum.TryParse(Application.Default.LogLevel, true, out level);
                }
                catch (Exception) {
                    // ignored
                }

                return level;
            }
            set {
                // Values outside the enum's defined members, such as a cast integer, are stored as
                // Fatal rather than as their number text.
                if (Enum.IsDefined(typeof(LogLevel), value)) {
                    Application.Default.LogLevel = value.ToString();
                    SaveApplicationSetting();
                    return;
                }

                Application.Default.LogLevel = LogLevel.Fatal.ToString();
                SaveApplicationSetting();
            }
        }

        public virtual bool AutoStart {
            get => AutoStartKeyExists();
            set {
                // The registry is touched only when the requested state differs from the current
                // one, so setting the same value twice writes nothing.
                var autoStartRegistered = AutoStartKeyExists();
                if (value && !autoStartRegistered) {
                    RegistryManager.WriteRegValue(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP"), ProgramPaths.RegistryInstallLocation, RegistryView.Default);
                }
                else if (!value && autoStartRegistered) {
                    RegistryManager.RemoveRegValue(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP"), RegistryView.Default);
                }
            }
        }

        public bool AutoSaml {
            get {
                SetApplicationKey();
                return Application.Default.AutoSaml;
            }
            set {
                Application.Default.AutoSaml = value;
                SaveApplicationSetting();
            }
        }

        /// <summary>
        /// The initializer is the only source of this value, so it is false for every instance of
        /// this class.
        /// </summary>
        public virtual bool IsService { get; } = false;

        public bool PinCaching {
            get {
                SetApplicationKey();
                return Application.Default.PinCaching;
            }
            set {
                Application.Default.PinCaching = value;
                SaveApplicationSetting();
            }
        }

        public virtual string DisplayName {
            get {
                SetApplicationKey();
                return Application.Default.DisplayName;
            }
            set {
                Application.Default.DisplayName = value;
                SaveApplicationSetting();
            }
        }

        public virtual bool HasUserApproval {
            get {
                SetApplicationKey();
                return Application.Default.HasUserApproval;
            }
            set {
                Application.Default.HasUserApproval = value;
                SaveApplicationSetting();
            }
        }

        public virtual string ScriptsPath => ProgramPaths.GetScriptsPath();

        public bool HasPendingVersionUpdate {
            get {
                SetApplicationKey();
                return Application.Default.HasPendingVersionUpdate;
            }
            set {
                Application.Default.HasPendingVersionUpdate = value;
                SaveApplicationSetting();
            }
        }

        public string UpdateExecutableName {
            get {
                SetApplicationKey();
                return Application.Default.UpdateExecutableName;
            }
            set {
                Application.Default.UpdateExecutableName = value;
                SaveApplicationSetting();
            }
        }

        public string Profile {
            get {
                SetApplicationKey();
                return Application.Default.Profile;
            }
            set {
                Application.Default.Profile = value;
                SaveApplicationSetting();
            }
        }

        public virtual List<string> DefaultProfiles {
            get {
                SetApplicationKey();
                string defaultProfiles = Application.Default.DefaultProfiles;
                // Null, not an empty list, is returned when nothing is stored.
                if (string.IsNullOrEmpty(defaultProfiles)) {
                    return null;
                }

                string decrypted;
                if (DecryptInstallerString(defaultProfiles, out decrypted)) {
                    defaultProfiles = decrypted;
                }
                // Profiles are separated by semicolons, so "a;b" gives [a, b], and an empty
                // segment such as in "a;;b" stays as an empty string.
                return defaultProfiles.Split(";").ToList();
            }
        }

        public void Wipe() { }

        /// <summary>
        /// Called before reads and saves so Application.Default uses the same SettingsKey when it
        /// loads and stores values.
        /// </summary>
        private static void SetApplicationKey()
        {
            Application.Default.SettingsKey = "";
        }

        /// <summary>
        /// Resets the key before Save so values are written under the same key they are read from.
        /// </summary>
        private static void SaveApplicationSetting()
        {
            SetApplicationKey();
            Application.Default.Save();
        }

        private static bool AutoStartKeyExists()
        {
            // Only the presence of the Run key is checked, not the path it holds.
            return RegistryManager.RegKeyExists(new RegistryQuery("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Evsatix SDP"), RegistryView.Default);
        }

        /// <summary>
        /// Returns true with the decrypted text when Crypto.DecryptNoSalt succeeds with the shared
        /// secret; any exception yields false and a null output, so callers fall back to the raw
        /// stored text.
        /// </summary>
        private static bool DecryptInstallerString(string base64Str, out string decryptedString)
        {
            try {
                decryptedString = Crypto.DecryptNoSalt(base64Str, SystemProviderManager.SharedSecret);
            }
            catch (Exception) {
                decryptedString = null;
                return false;
            }

            return true;
        }
    }
}
