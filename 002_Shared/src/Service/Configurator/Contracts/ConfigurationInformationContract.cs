using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Value and Response start as empty strings, so "not configured" entries still serialize both
    /// fields.
    /// </summary>
    [DataContract]
    public class ConfigurationInformationContract
    {
        [DataMember(Name = "type", IsRequired = true)]
        public string Identifier { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; } = "";

        [DataMember(Name = "configured")]
        public bool Configured { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; } = "";

        public override string ToString()
        {
            return $"{nameof(Identifier)}: {Identifier}, {nameof(Value)}: {Value}, " +
                   $"{nameof(Configured)}: {Configured}, {nameof(Response)}: {Response}";
        }
    }
}
