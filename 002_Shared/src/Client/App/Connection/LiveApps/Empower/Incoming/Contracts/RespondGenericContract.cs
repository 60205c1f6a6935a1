namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// An answer to a user action that carries nothing but the action's id.
    /// </summary>
    public class RespondGenericContract : UserActionContract
    {
    }
}
