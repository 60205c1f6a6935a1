using System.Configuration;

namespace Torlavio.Stratus.WindowsClient.Properties
{
    /// <summary>
    /// The per-user settings of the client, kept in user.config by the framework's settings provider.
    /// </summary>
    internal sealed class Application : ApplicationSettingsBase
    {
        public static Application Default { get; } = (Application)Synchronized(new Application());

        /// <summary>
        /// True in a fresh user.config, so the first run of a new version upgrades and migrates.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HasPendingVersionUpdate
        {
            get => (bool)this[nameof(HasPendingVersionUpdate)];
            set => this[nameof(HasPendingVersionUpdate)] = value;
        }

        /// <summary>
        /// Below the first migration id, so every migration runs once.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")]
        public int LastPreMigration
        {
            get => (int)this[nameof(LastPreMigration)];
            set => this[nameof(LastPreMigration)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("-1")]
        public int LastPostMigration
        {
            get => (int)this[nameof(LastPostMigration)];
            set => this[nameof(LastPostMigration)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ControllerUrl
        {
            get => (string)this[nameof(ControllerUrl)];
            set => this[nameof(ControllerUrl)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("10000")]
        public int RunScriptTimeout
        {
            get => (int)this[nameof(RunScriptTimeout)];
            set => this[nameof(RunScriptTimeout)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("300000")]
        public int DeviceClaimsUpdateInterval
        {
            get => (int)this[nameof(DeviceClaimsUpdateInterval)];
            set => this[nameof(DeviceClaimsUpdateInterval)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DefaultRememberMe
        {
            get => (bool)this[nameof(DefaultRememberMe)];
            set => this[nameof(DefaultRememberMe)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Info")]
        public string LogLevel
        {
            get => (string)this[nameof(LogLevel)];
            set => this[nameof(LogLevel)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoSaml
        {
            get => (bool)this[nameof(AutoSaml)];
            set => this[nameof(AutoSaml)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PinCaching
        {
            get => (bool)this[nameof(PinCaching)];
            set => this[nameof(PinCaching)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HasUserApproval
        {
            get => (bool)this[nameof(HasUserApproval)];
            set => this[nameof(HasUserApproval)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DisplayName
        {
            get => (string)this[nameof(DisplayName)];
            set => this[nameof(DisplayName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UpdateExecutableName
        {
            get => (string)this[nameof(UpdateExecutableName)];
            set => this[nameof(UpdateExecutableName)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Profile
        {
            get => (string)this[nameof(Profile)];
            set => this[nameof(Profile)] = value;
        }

        /// <summary>
        /// Profile setup URLs separated by ';', written by the installer.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DefaultProfiles
        {
            get => (string)this[nameof(DefaultProfiles)];
            set => this[nameof(DefaultProfiles)] = value;
        }
    }
}
