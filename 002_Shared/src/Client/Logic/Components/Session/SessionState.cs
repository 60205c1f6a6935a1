namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// The state of the user session.
    /// </summary>
    public enum SessionState
    {
        Idle,
        Suspended,
        Active
    }
}
