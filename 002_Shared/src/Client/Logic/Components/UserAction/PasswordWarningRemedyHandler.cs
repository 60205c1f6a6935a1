using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Shows a password-expiry warning; there is nothing to validate, so any answer from the user
    /// just closes it.
    /// </summary>
    public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
    {
        public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable consumable, ConsumableProperties props)
        {
            // Other consumables are ignored, so this handler can safely receive any of them.
            if (consumable is not PasswordWarningConsumable passwordWarning)
            {
                return;
            }

            PasswordExpirationAction action = new(passwordWarning.Message, passwordWarning.Expires);
            RequestAction(action, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is PasswordExpirationAction passwordExpirationAction)
            {
                Logic.RemoveRequest(passwordExpirationAction);
            }
        }
    }
}
