using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types {
    /// <summary>
    /// Status of one gateway as received. Null strings are left out when written, but the two int
    /// codes are always written, even when zero.
    /// </summary>
    [DataContract]
    public class SiteStatus {
        [DataMember(Name = "gw-id", EmitDefaultValue = false)]
        public string GatewayName { get; set; }

        [DataMember(Name = "host", EmitDefaultValue = false)]
        public string Host { get; set; }

        [DataMember(Name = "ip", EmitDefaultValue = false)]
        public string Ip { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public string Error { get; set; }

        [DataMember(Name = "code")]
        public int ErrorCode { get; set; }

        [DataMember(Name = "protocol-version")]
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// Any status other than "up" or "connected" counts as disconnected, and that includes null
        /// and mixed case.
        /// </summary>
        public SiteState SiteState => Status switch
        {
            "up" => SiteState.Up,
            "connected" => SiteState.Connected,
            _ => SiteState.Disconnected
        };

        public override string ToString() {
            return
                $"GatewayName: {GatewayName}, Host: {Host}, Ip: {Ip}, Status: {Status}, Error: {Error}, ErrorCode: {ErrorCode}, SiteState: {SiteState}";
        }
    }
}
