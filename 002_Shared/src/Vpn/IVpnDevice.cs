namespace Shared.Vpn
{
    /// <summary>
    /// The order gives Down = 0, Connected = 1, Up = 2; reordering changes the numbers stored or
    /// passed elsewhere.
    /// </summary>
    public enum VpnSiteStatus
    {
        /* Site Status to report to caller*/
        Down,         /* Site is no longer capable of allowing traffic  */
        Connected,    /* Transitional state Allows Keys to be installed*/
        Up            /* Site is fully updated */

    };

    /// <summary>
    /// Packet and status sink for the VPN device; WritePacket reports whether the packet was taken.
    /// </summary>
    public interface IVpnDevice
    {
        bool WritePacket(byte[] pkt, int len);
        /// <summary>
        /// Reports a site's state together with the gateway that produced it and the TLS error
        /// code, NO_ERROR when there is none.
        /// </summary>
        void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, Ssl.SslErrorCode error, int protocolVersion);
        void Restart();
        void SendTo(string site, string msg);
    }
}
