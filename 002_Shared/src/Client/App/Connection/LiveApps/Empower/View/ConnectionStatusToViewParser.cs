using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// Picks the UI view: setup until a profile is created and approved, then login while idle,
    /// else the view of the connection status.
    /// </summary>
    public static class ConnectionStatusToViewParser
    {
        public static ModelViewType Parse(ConnectionStatus status, bool setupCreated)
        {
            if (!setupCreated)
            {
                return ModelViewType.Setup;
            }

            switch (status)
            {
                case ConnectionStatus.Connecting:
                    return ModelViewType.Connecting;
                case ConnectionStatus.Connected:
                    return ModelViewType.Connected;
                case ConnectionStatus.Disconnecting:
                    return ModelViewType.Disconnecting;
                case ConnectionStatus.NoneConnected:
                    return ModelViewType.NoneConnected;
                case ConnectionStatus.PartiallyConnected:
                    return ModelViewType.PartiallyConnected;
                default:
                    return ModelViewType.Login;
            }
        }
    }
}
