using System.Collections.Generic;
using System.Runtime.Serialization;
using Stratus.WindowsClient.SettingsManagement.DpApi;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// OIDC refresh tokens by identity provider id.
    /// </summary>
    [DataContract]
    public class RefreshTokensContract : IDpApiDictionary
    {
        [DataMember(Name = "refreshTokens")] public IDictionary<string, string> Dictionary { get; set; }
    }
}
