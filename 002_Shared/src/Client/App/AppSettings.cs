using System;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Shared.Extensions;
using static Shared.Ssl.SslWrapper;

namespace Shared.Client.App
{
    /// <summary>
    /// All configuration enumerators of the client
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Headless applications start automatically on system startup
        /// </summary>
        public bool AutoStart { get; set; }

        /// <summary>
        /// Not shown in ToString, like most settings here.
        /// </summary>
        public bool AutoSaml { get; set; }

        /// <summary>
        /// Keep a users credentials for the profile
        /// </summary>
        public bool KeepCredentials { get; set; }

        /// <summary>
        /// Keep a user authenticated by pin code when starting or resuming together with a refresh token
        /// </summary>
        public bool PinCaching { get; set; }

        /// <summary>
        /// The client type of headful (Ui bound) or headless
        /// </summary>
        public ClientType ClientType { get; set; }

        /// <summary>
        /// The client has multi user rights
        /// </summary>
        public bool IsMultiUser { get; }

        /// <summary>
        /// The client should not display a message on first startup
        /// </summary>
        public bool NoIntroMessage { get; set; }

        public string BrowserHost { get; set; }

        public Setup Setup { get; }

        public AppSettings(Setup setup)
        {
            Setup = setup;
            // Asks the native shim; a return of zero means multi-user mode, so this is fixed at
            // construction.
            IsMultiUser = shim_mum_enable() == 0;
        }

        /// <summary>
        /// Convert the configuration to a string
        /// </summary>
        public override string ToString()
        {
            // Only three fields are printed; Setup must be non-null or this throws.
            return $"AutoStart: {AutoStart}, " +
                   $"DisplayName: {Setup.DisplayName}, " +
                   $"ClientType: {ClientType}";
        }
    }

    /// <summary>
    /// This configuration is defined by the Controller
    /// </summary>
    public class ControllerDefinedClientSettings
    {
        /// <inheritdoc cref="ShieldUi.Client.Entitlements.ListEntitlements" />
        public ShowOrHide ListEntitlements { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Connections.AttentionLevel" />
        public AttentionLevelSetting AttentionLevel { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Settings.AutoStart" />
        public Toggle AutoStart { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Profiles.AddAndRemoveProfiles" />
        public ShowOrHide ShowAddAndRemoveProfiles { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Profiles.SamlAutoSignIn" />
        public Toggle SamlAutoSignIn { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Profiles.KeepMeSignedIn" />
        public Toggle KeepMeSignedIn { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Application.Quit" />
        public ShowOrHide Quit { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.User.SignOut" />
        public ShowOrHide SignOut { get; set; }

        /// <inheritdoc cref="ShieldUi.Client.Connections.Connect" />
        public ShowOrHide SuspendAndResume { get; set; }

        /// <summary>
        /// Convert the configuration to a string
        /// </summary>
        public override string ToString()
        {
            // Prints every controller-defined setting in declaration order for logging.
            return $"{nameof(ListEntitlements)}: {ListEntitlements}, " +
                   $"{nameof(AttentionLevel)}: {AttentionLevel}, " +
                   $"{nameof(AutoStart)}: {AutoStart}, " +
                   $"{nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, " +
                   $"{nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, " +
                   $"{nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, " +
                   $"{nameof(Quit)}: {Quit}, " +
                   $"{nameof(SignOut)}: {SignOut}, " +
                   $"{nameof(SuspendAndResume)}: {SuspendAndResume}";
        }
    }
}
