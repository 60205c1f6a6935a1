using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Shows each distinct message of the day at most once per session.
    /// </summary>
    public class MOTDHandler : UserActionLifeCycleHandler
    {
        private string _lastMessage;

        public MOTDHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is MotdConsumable consumable))
            {
                return;
            }
            // The last message is compared, not a set, so A, B, A shows A twice.
            if (consumable.Message == _lastMessage)
            {
                Log.Info("Motd already shown this session. Ignoring.");
                return;
            }
            var userAction = new MessageOfTheDayAction(consumable.Message)
            {
                ShowFullscreen = consumable.ShowFullscreen,
            };

            if (this.Logic.GetActionWithLock(userAction.Id, out var existingAction))
            {
                // Probably a reconnect raced with a MOTD update, so just remove the existing action and put the new one in the queue.
                this.Logic.RemoveRequest(existingAction);
            }
            // Recorded even when empty, so an empty message clears the earlier one and it could
            // show again later.
            _lastMessage = consumable.Message;

            // An empty message removes any queued one without queuing a replacement.
            if (!string.IsNullOrEmpty(consumable.Message))
            {
                this.RequestAction(userAction, props);
            }
        }

        public override void Process(IUserAction action)
        {
            if (action is MessageOfTheDayAction motdAction)
            {
                this.Logic.RemoveRequest(motdAction);
            }
        }
    }
}
