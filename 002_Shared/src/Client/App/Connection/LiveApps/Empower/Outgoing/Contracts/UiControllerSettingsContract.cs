using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The controller's client settings as the UI reads them; each value goes out as its name.
    /// </summary>
    [DataContract]
    public class UiControllerSettingsContract
    {
        [DataMember(Name = "listEntitlements")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ShowOrHide ListEntitlements;

        [DataMember(Name = "attentionLevel")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AttentionLevelSetting AttentionLevel;

        [DataMember(Name = "autoStart")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Toggle AutoStart;

        [DataMember(Name = "showAddAndRemoveProfiles")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ShowOrHide ShowAddAndRemoveProfiles;

        [DataMember(Name = "samlAutoSignIn")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Toggle SamlAutoSignIn;

        [DataMember(Name = "keepMeSignedIn")]
        [JsonConverter(typeof(StringEnumConverter))]
        public Toggle KeepMeSignedIn;

        [DataMember(Name = "quit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ShowOrHide Quit;

        [DataMember(Name = "signOut")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ShowOrHide SignOut;

        [DataMember(Name = "suspendAndResume")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ShowOrHide SuspendAndResume;

        /// <summary>
        /// No settings give null.
        /// </summary>
        public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            return new UiControllerSettingsContract
            {
                ListEntitlements = settings.ListEntitlements,
                AttentionLevel = settings.AttentionLevel,
                AutoStart = settings.AutoStart,
                ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
                SamlAutoSignIn = settings.SamlAutoSignIn,
                KeepMeSignedIn = settings.KeepMeSignedIn,
                Quit = settings.Quit,
                SignOut = settings.SignOut,
                SuspendAndResume = settings.SuspendAndResume
            };
        }
    }
}
