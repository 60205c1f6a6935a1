namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    /// <summary>
    /// The user's approval of the setup; it carries no data.
    /// </summary>
    public class VerifyUserApprovalContract
    {
    }
}
