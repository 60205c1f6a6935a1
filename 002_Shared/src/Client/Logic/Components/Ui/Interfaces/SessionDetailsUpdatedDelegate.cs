using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Carries the session details contract for the UI side.
    /// </summary>
    public delegate void SessionDetailsUpdatedDelegate(SessionDetailsContract sessionDetailsContract);
}
