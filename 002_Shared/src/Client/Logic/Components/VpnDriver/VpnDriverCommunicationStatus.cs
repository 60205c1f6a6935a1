namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Whether the VPN driver can be reached.
    /// </summary>
    public enum VpnDriverCommunicationStatus
    {
        Disconnected,
        Connected
    }
}
