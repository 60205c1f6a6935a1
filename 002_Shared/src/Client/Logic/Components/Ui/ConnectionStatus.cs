namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Overall connection status across all sites.
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        PartiallyConnected,
        NoneConnected,
        Connected,
        Disconnecting
    }

    public delegate void ConnectionStatusDelegate(ConnectionStatus status);
}
