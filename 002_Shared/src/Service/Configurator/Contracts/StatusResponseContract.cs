using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Errors and Entitlements are left out of the JSON when null, so a client cannot tell "none"
    /// from "not asked for".
    /// </summary>
    [DataContract]
    public class StatusResponseContract
    {
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public List<string> Errors { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "entitlements", EmitDefaultValue = false)]
        public List<string> Entitlements { get; set; }

        public override string ToString()
        {
            return "Errors: " + Errors.ToArrayString() + ", Status: " + Status;
        }
    }
}
