using Newtonsoft.Json;
using Json = Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Refresh token together with its username, stored as JSON.
    /// </summary>
    public class OidcRefreshToken
    {
        public string RefreshToken { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Returns null for empty input; invalid JSON depends on how Json.Serializer behaves.
        /// </summary>
        public static OidcRefreshToken CreateFromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            
            OidcRefreshToken oidcRefreshTokenData = Json.Serializer.ToObject<OidcRefreshToken>(json);
            return new OidcRefreshToken()
            {
                RefreshToken = oidcRefreshTokenData.RefreshToken,
                Username = oidcRefreshTokenData.Username
            };
        }
        
        /// <summary>
        /// Uses Newtonsoft directly, while reading goes through Json.Serializer; keep the two
        /// formats compatible.
        /// </summary>
        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
