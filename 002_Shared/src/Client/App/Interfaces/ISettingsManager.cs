using System;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Interface for Settings Managers, which varies across platforms
    /// </summary>
    public interface ISettingsManager
    {
        TimeoutSettings TimeoutSettings { get; }

        /// <summary>
        /// Platform flags default to false; only web or service implementations override them.
        /// </summary>
        public bool IsWeb => false;

        public bool IsService => false;

        public bool DefaultRememberMe => false;

        public List<String> DefaultProfiles => null;

        /// <summary>
        /// Default getter is false and the setter drops the value, so these settings do nothing
        /// unless overridden.
        /// </summary>
        bool KeepCredentials { get => false; set { } }
        bool PinCaching { get => false; set { } }

        Uri ControllerUrl { get; set; }

        bool AutoStart { get; set; }

        bool AutoSaml { get; set; }

        string PreferredAuthenticationCertificateName => null;

        string ManagedAppConfig { get => null; set { } }

        /// <summary>
        /// Read each time scripts are checked or saved; an empty value resolves to the current
        /// directory.
        /// </summary>
        string ScriptsPath { get; }

        bool HasPendingVersionUpdate { get; set; }

        bool HasUserApproval { get; set; }

        string DisplayName { get; set; }

        UiControllerSettingsContract UiControllerSettings { get => null; set { } }

        bool NoIntroMessage { get => false; set { } }

        string Profile { get; set; }

        void Wipe();
    }
}
