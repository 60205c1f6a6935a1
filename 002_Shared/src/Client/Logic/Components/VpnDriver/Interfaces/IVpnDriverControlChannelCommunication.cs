using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// Passes the new connection state.
    /// </summary>
    public delegate void OnConnectionChangedDelegate(bool connected);

    public delegate void OnCommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

    /// <summary>
    /// Passes the id of the site together with the message received, as an untyped object.
    /// </summary>
    public delegate void OnControlChannelMessageReceivedDelegate(string siteId, object message);

    /// <summary>
    /// Passes only the id of the site that reported the error.
    /// </summary>
    public delegate void OnControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// The control channel carried over the VPN driver.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        bool Connected { get; }
        
        event OnConnectionChangedDelegate OnConnectionChanged;
        event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Sends a message over the control channel through the driver.
        /// </summary>
        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
