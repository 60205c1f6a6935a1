using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Success false together with Response carries the user-facing error text for one parameter.
    /// </summary>
    [DataContract]
    public class ParseResultContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; }

        public override string ToString()
        {
            return $"{nameof(Success)}: {Success}, {nameof(Response)}: {Response}";
        }
    }
}
