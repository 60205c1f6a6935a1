namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    /// <summary>
    /// States of the front-end view.
    /// </summary>
    public enum ModelViewType
    {
        Setup,
        Login,
        Connecting,
        Connected,
        Disconnecting,
        NoneConnected,
        PartiallyConnected,
    }
}
