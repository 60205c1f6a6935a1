using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class StoredConfigurationContract
    {
        /// <summary>
        /// Order follows GetConfig: URL and provider first, then credentials and certificate.
        /// </summary>
        [DataMember(Name = "configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        public override string ToString()
        {
            return "Configs: " + Configs.ToArrayString();
        }
    }
}
