namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// No payload; listeners read the current session details themselves.
    /// </summary>
    public delegate void SessionDetailsChangedDelegate();
}
