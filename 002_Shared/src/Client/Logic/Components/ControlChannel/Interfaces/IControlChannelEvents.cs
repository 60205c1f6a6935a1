namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Why the control channel was closed, passed to OnControlChannelClosed.
    /// </summary>
    public enum DisconnectReason
    {
        General,
        ApiIncompatible,
        InternalServerError,
        DeviceUnknown
    }

    /// <summary>
    /// Handlers receive the reason so they can treat a server error differently from a general
    /// drop.
    /// </summary>
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);

    public interface IControlChannelEvents
    {
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
