using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public ValidateUrlContractLogic(UrlContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(UrlContract contract, IViewAction viewAction, StatusProvider statusProvider,
            IActionCenterSession actionCenter)
        {
            try
            {
                // Throws UrlException for a malformed address; the out contract supplies the
                // identity provider name used in the lookup.
                var uri = UrlFormatter.ValidateControllerUrl(contract.Url, out var configContract);
                // A profile matches only when both the address and the identity provider name
                // match.
                var existingProfile = statusProvider.SetupLogic.FindProfile(uri, configContract.IdentityProviderName);
                if (existingProfile != null)
                {
                    // An address already saved returns that profile's name instead of true, so the
                    // caller can tell the two answers apart.
                    return EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract {Name = existingProfile.Name});
                }
            }
            catch (UrlException ex)
            {
                Log.Warn("Requested URL is invalid");
                // The user-friendly text goes to the front end and the log holds no detail.
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.UserFriendlyError);
            }
            // Reached when the address is valid and no saved profile uses it.
            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
