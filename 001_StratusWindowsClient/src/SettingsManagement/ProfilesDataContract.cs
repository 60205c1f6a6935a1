using System.Collections.Generic;
using System.Runtime.Serialization;
using Stratus.WindowsClient.SettingsManagement.DpApi;

namespace Stratus.WindowsClient.SettingsManagement
{
    [DataContract]
    public class ProfilesDataContract : IDpApiDictionary
    {
        /// <summary>
        /// Keys are serialized under the JSON name "profiles", so the property can be renamed
        /// without changing the stored format.
        /// </summary>
        [DataMember(Name = "profiles")] public IDictionary<string, string> Dictionary { get; set; }
    }
}
