using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Shows a notice about an unsupported shortcut, which is removed when the user dismisses it or
    /// it is deactivated.
    /// </summary>
    public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
    {
        public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(Interfaces.IConsumable action, ConsumableProperties props)
        {
            if (!(action is UnsupportedShortcutConsumable unsupportedShortcut))
            {
                return;
            }

            var userAction = new UnsupportedShortcutAction(unsupportedShortcut.Source);
            // Deactivating the notice removes it from the action center even if the user never
            // answers it.
            userAction.OnDeactivate += () => { Logic.RemoveRequest(userAction); };
            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is UnsupportedShortcutAction))
            {
                return;
            }
            // Any user response only closes the notice; nothing else is done with it.
            Logic.RemoveRequest(action);
        }
    }
}
