using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// Contract that represents a message that is in transport to Vpn Driver
    /// The message might be
    /// - the server configuration (contains e.g. remote addr, endpoint addr)) - used to configure the local device (driver)
    /// - routes - sets that are included in the VPN traffic
    /// - control protobuf message that contains authentication data, cookie, etc.
    /// </summary>
    [DataContract]
    public class VpnDriverControlChannelMessageContract
    {
        /// <summary>
        /// Id of the message. The value of this property depends on the type of the message.
        /// InitMessage serialized server config - this value is set to NetLockVpnProtocol.ServerConfigId
        /// InitMessage serialized routes - this value is set to NetLockVpnProtocol.RemoteRouteId
        /// InitMessage serialized allowed ipv4 routes - this value is set to NetLockVpnProtocol.AllowedIp4Id
        /// Control protobuf message - the value is determined based on messages priority
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Id of the site that should this config message applies to. The value of the site id might be null (or might be ommited) with InpMessages.
        /// In such case, the message should be applied to each connected site.
        /// If the message type is Control, the site id must be filled.
        /// </summary>
        [DataMember(Name = "site-id")]
        public string SiteId { get; set; }

        /// <summary>
        /// Control message - an serialized protobuf bytes
        /// </summary>
        [DataMember(Name = "message")]
        public object Message { get; set; }
    }
}
