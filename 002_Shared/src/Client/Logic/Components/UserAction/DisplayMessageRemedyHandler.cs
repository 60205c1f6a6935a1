using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Turns a remedy display message into a user action and drops it once the user has handled it.
    /// </summary>
    public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
    {
        public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyDisplayMessage consumable)
            {
                DisplayMessageAction userAction = new DisplayMessageAction(consumable.ActionIdentifier, consumable.Message, consumable.GroupId);
                this.RequestAction(userAction, props);
            }
        }

        /// <summary>
        /// Showing the message needs no reply, so processing only removes the request.
        /// </summary>
        public override void Process(IUserAction action)
        {
            if (action is DisplayMessageAction displayMessageAction)
            {
                this.Logic.RemoveRequest(action);
            }
        }
    }
}
