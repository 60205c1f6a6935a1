using System;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    /// <summary>
    /// Creates a profile from a URL, lets the current login view continue, then switches to the new
    /// profile and returns it.
    /// </summary>
    public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UrlContract contract, IViewAction viewAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                // Profile creation is started first, so the view is submitted while it runs and
                // the result is awaited afterwards.
                var profileTask = statusProvider.SetupLogic.CreateProfile(contract.Url, contract.AutoLogin);
                (viewAction as ILoginAction)?.SubmitWithLinks(true, false);
                // Blocks until the profile exists; errors thrown while creating it surface here
                // and are caught below.
                var profile = profileTask.GetResult();
                // Switches only after creation succeeds, using the new profile's extracted id.
                statusProvider.SwitchProfile(profile.ExtractedId);

                return EmpowerJsonRpcResult.CreateResult(profile.CreateOutgoingContract());
            }
            catch (ErrorMessageException ex)
            {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
            }
        }
    }
}
