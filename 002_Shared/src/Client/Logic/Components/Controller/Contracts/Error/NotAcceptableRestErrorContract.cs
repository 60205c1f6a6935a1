using System.Runtime.Serialization;
using Json = Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class NotAcceptableRestErrorContract : RestErrorContract
    {
        [DataMember(Name = "minSupportedVersion")]
        public int MinSupportedVersion { get; set; }

        [DataMember(Name = "maxSupportedVersion")]
        public int MaxSupportedVersion { get; set; }

        public static NotAcceptableRestErrorContract FromBody(string body)
        {
            // Parses a raw response body; the fields keep their int default of 0 when absent.
            return Json.Serializer.ToObject<NotAcceptableRestErrorContract>(body);
        }
    }
}
