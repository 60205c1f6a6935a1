using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationResponseContract
    {
        /// <summary>
        /// Success is not set by ConfigureParser; whoever builds the response must fill it.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "results", EmitDefaultValue = false)]
        public List<ParseResultContract> Results { get; set; }

        public override string ToString()
        {
            // ToString depends on ToArrayString handling a null Results list.
            return $"{nameof(Success)}: {Success}, {nameof(Results)}: {Results.ToArrayString()}";
        }
    }
}
