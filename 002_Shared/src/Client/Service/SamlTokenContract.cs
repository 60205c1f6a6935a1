using System.Runtime.Serialization;

namespace Shared.Client.Service
{
    /// <summary>
    /// The form the browser posts back at the end of a SAML sign-in (HTTP-POST binding).
    /// </summary>
    [DataContract]
    public class SamlTokenContract
    {
        /// <summary>
        /// The base64 SAML response.
        /// </summary>
        [DataMember(Name = "SAMLResponse")]
        public string SamlResponse { get; set; }
    }
}
