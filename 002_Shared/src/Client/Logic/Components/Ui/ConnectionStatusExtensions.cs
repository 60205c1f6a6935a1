namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        /// <summary>
        /// NoneConnected and PartiallyConnected also count as connected.
        /// </summary>
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Connected ||
                   connectionStatus == ConnectionStatus.NoneConnected ||
                   connectionStatus == ConnectionStatus.PartiallyConnected;
        }

        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            // Connecting counts as logged in but not as connected.
            return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus == ConnectionStatus.Idle || connectionStatus == ConnectionStatus.Disconnecting;
        }
    }
}
