using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Turns a RemedyReason request into a reason prompt and, once the user has typed a reason,
    /// records it as a claim.
    /// </summary>
    public class ReasonRemedyHandler : UserActionLifeCycleHandler
    {
        private readonly IUntrustedClaimsHandler _claimsHandler;

        public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IUntrustedClaimsHandler claimsHandler) : base(logic)
        {
            _claimsHandler = claimsHandler;
        }

        public override void Consume(Interfaces.IConsumable action, ConsumableProperties props)
        {
            // Every handler sees every consumable, so anything that is not a RemedyReason is
            // ignored here.
            if (!(action is RemedyReason consumable)) return;

            var remedyProperties = consumable.RemedyProperties;
            var userAction = new ReasonAction(consumable.ActionIdentifier, remedyProperties.ClaimSuffix,
                consumable.Message, remedyProperties.DisplayName, consumable.GroupId);

            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is ReasonAction reasonAction))
            {
                return;
            }

            // An empty or null reason is not accepted; the prompt is sent back to the user instead
            // of adding a claim.
            if (string.IsNullOrEmpty(reasonAction.Reason))
            {
                Logic.RequestNewInput(reasonAction);
                return;
            }

            // The claim is added before the success check is shown, so the two-second feedback
            // only appears after the reason is stored.
            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
            ShowSuccessfulFeedback(action);
        }
    }
}
