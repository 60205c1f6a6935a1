using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Stratus.WindowsClient.SettingsManagement
{
    [DataContract]
    public class ProfilesDataContract
    {
        /// <summary>
        /// Keys are serialized under the JSON name "profiles", so the property can be renamed
        /// without changing the stored format.
        /// </summary>
        [DataMember(Name = "profiles")] public Dictionary<string, string> Profiles { get; set; }
    }
}
