using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
	/// <summary>
	/// Same shape as the other response logic; only the type name tells the responses apart.
	/// </summary>
	public class RespondRenewSamlContractLogic : EmpowerDefaultUserActionContractLogic
	{
		public RespondRenewSamlContractLogic(RespondGenericContract contract)
			: base(contract)
		{
		}
	}
}
