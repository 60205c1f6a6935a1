namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// A request without data.
    /// </summary>
    public class EmptyContract
    {
    }
}
