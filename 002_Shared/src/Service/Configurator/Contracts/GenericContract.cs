using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Error is left out of the JSON when it is null.
    /// </summary>
    [DataContract]
    public class GenericContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }
    }
}
