using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Marked as a data contract exposing a single "data" list member.
    /// </summary>
    [DataContract]
    public class ProviderNamesContract
    {
        [DataMember(Name = "data")]
        public List<ProviderNameObject> Data { get; set; }

        public override string ToString()
        {
            // Throws if Data was never set, because ToArrayString is called on the list directly.
            return "Data: " + Data.ToArrayString();
        }
    }

    /// <summary>
    /// One sign-in provider entry; Default marks which provider the client preselects.
    /// </summary>
    [DataContract]
    public class ProviderNameObject
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "default")]
        public bool Default { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }
        
        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; set; }

        [DataMember(Name = "tokenUrl")]
        public string TokenUrl { get; set; }

        [DataMember(Name = "authUrl")]
        public string AuthUrl { get; set; }

        [DataMember(Name = "clientId")]
        public string ClientId { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        [DataMember(Name = "certificatePriorities")]
        public List<CertificatePrioritiesContract> CertificatePriorities { get; set; }
        
        public override string ToString()
        {
            // ClientId, token and auth URLs and certificate priorities are omitted from the log
            // line.
            return $"Name: {Name}, Default: {Default}, Type: {Type}, RedirectUrl {RedirectUrl}";
        }
    }

    /// <summary>
    /// Marked as a data contract, so its DataMember names apply when serializing.
    /// </summary>
    [DataContract]
    public class CertificatePrioritiesContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
