using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
	/// <summary>
	/// Adds nothing to the base class; it exists so this response maps to its own type.
	/// </summary>
	public class RespondEnterPasswordSamlContractLogic : EmpowerDefaultUserActionContractLogic
	{
		public RespondEnterPasswordSamlContractLogic(RespondGenericContract contract)
			: base(contract)
		{
		}
	}
}
