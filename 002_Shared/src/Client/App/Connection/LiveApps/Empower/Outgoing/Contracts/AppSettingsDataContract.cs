using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Settings the UI shows; ClientType is sent as the enum name string.
    /// </summary>
    [DataContract]
    public class AppSettingsDataContract
    {
        [DataMember(Name = "autoStart")] public bool AutoStart;
        [DataMember(Name = "autoSaml")] public bool AutoSaml;
        [DataMember(Name = "keepCredentials")] public bool KeepCredentials;
        [DataMember(Name = "pinCaching")] public bool PinCaching;
        [DataMember(Name = "clientType")] public string ClientType;
        [DataMember(Name = "isMultiUser")] public bool IsMultiUser;
        [DataMember(Name = "profiles")] public List<ProfileMetaDataContract> Profiles;
        /// <summary>
        /// Holds the ExtractedId of the selected profile, or null when none is selected.
        /// </summary>
        [DataMember(Name = "selectedProfile")] public string SelectedProfile;
    }
}
