namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The status of a client app as presented to the user.
    /// </summary>
    public enum ClientAppStatus
    {
        Available,
        Remedy,
        Blocked
    }
}
