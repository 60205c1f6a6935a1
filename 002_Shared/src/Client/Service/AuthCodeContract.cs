using System.Runtime.Serialization;

namespace Shared.Client.Service
{
    /// <summary>
    /// The query of the redirect at the end of an OIDC authorization: a code, or an error.
    /// </summary>
    [DataContract]
    public class AuthCodeContract
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }
    }
}
