using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Session flags and addresses. Connected, Suspended, SuspendedByPolicy and Username have
    /// internal setters, so only this assembly fills them.
    /// </summary>
    [DataContract]
    public class SessionDetailsContract
    {
        [DataMember(Name = "ringfenceEnabled")]
        public bool RingfenceEnabled;
            
        [DataMember(Name = "deviceProxyEnabled")]
        public bool DeviceProxyEnabled;

        /// <summary>
        /// May be forced to true by the outgoing logic when intro messages are disabled.
        /// </summary>
        [DataMember(Name = "portalBannerShown")]
        public bool PortalBannerShown;

        [DataMember(Name = "connected")]
        public bool Connected { get; internal set; }

        [DataMember(Name = "suspended")]
        public bool Suspended { get; internal set; }
        
        [DataMember(Name = "suspendedByPolicy")]
        public bool SuspendedByPolicy { get; internal set; }

        [DataMember(Name = "ip4")]
        public string Ip4 { get; set; }

        [DataMember(Name = "ip6")]
        public string Ip6 { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; internal set; }
    }
}
