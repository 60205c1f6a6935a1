using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Dismisses the unsupported-shortcut notice with the default handling.
    /// </summary>
    public class RespondUnsupportedShortcutContractLogic : EmpowerDefaultUserActionContractLogic
    {
        public RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : base(contract)
        {
        }
    }
}
