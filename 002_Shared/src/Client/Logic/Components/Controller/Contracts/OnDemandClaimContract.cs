using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "claimName")]
        public string ClaimName { get; set; }

        [DataMember(Name = "parameters")]
        public IDictionary<string, string> Parameters { get; set; }

        public override string ToString()
        {
            // Parameters is dereferenced by ToArrayString, so a contract deserialized without
            // "parameters" may not log cleanly; the names here are the JSON keys exchanged with
            // the server.
            return "Command: " + Command + ", ClaimName: " + ClaimName + ", Parameters: " + Parameters.ToArrayString();
        }
    }
}
