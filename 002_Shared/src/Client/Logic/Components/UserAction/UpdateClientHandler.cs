using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Tracks one client-update prompt across update states and starts the update when the user
    /// asks for it.
    /// </summary>
    public class UpdateClientHandler : UserActionLifeCycleHandler
    {
        private StartUpdatingDelegate _startUpdating;
        private NewClientUpdateAction _updateClientAction;

        public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(Interfaces.IConsumable action, ConsumableProperties props)
        {
            if (!(action is UpdateClientConsumable consumable))
            {
                return;
            }

            var result = consumable.UpdateResult;
            switch (result.State)
            {
                case UpdateClientState.Complete:
                    // The first Complete state creates the prompt and keeps the start-update
                    // delegate; later ones only refresh it.
                    if (_updateClientAction == null)
                    {
                        Log.Debug("Update state 'complete' - create update action");

                        _startUpdating = result.StartUpdateAction;
                        _updateClientAction = new NewClientUpdateAction
                        {
                            IsInformed = true,
                            UpdateLink = result.UpdateLink
                        };

                        RequestAction(_updateClientAction, props);
                    }
                    else
                    {
                        Log.Debug("Update state 'complete'");

                        // An empty link in a later result keeps the link already shown.
                        if (!string.IsNullOrEmpty(result.UpdateLink))
                        {
                            _updateClientAction.UpdateLink = result.UpdateLink;
                        }

                        _updateClientAction.IsDownloading = false;
                        Logic.RequestNewInput(_updateClientAction);
                    }
                    return;

                // Downloading and Error only update an existing prompt; with no prompt they fall
                // through to the unhandled-state log.
                case UpdateClientState.Downloading:
                    if (_updateClientAction != null)
                    {
                        Log.Debug("Update state 'downloading' - create update action");
                        _updateClientAction.IsDownloading = true;
                        Logic.RequestNewInput(_updateClientAction);
                        return;
                    }
                    break;

                case UpdateClientState.Error:
                    if (_updateClientAction != null)
                    {
                        Log.Debug("Update state 'error'");
                        _updateClientAction.IsDownloading = false;
                        Logic.RequestNewInput(_updateClientAction);
                        return;
                    }
                    break;
            }

            // Reached for states that have no prompt to update, and for any other state value.
            Log.Debug($"Unhandled update state: '{typeof(UpdateClientState).GetEnumName(result.State)}'");
        }

        /// <summary>
        /// _updateClientAction and _startUpdating are set only by a Complete state, which must come
        /// before the user can press Update.
        /// </summary>
        public override void Process(IUserAction action)
        {
            if (!(action is NewClientUpdateAction))
            {
                return;
            }

            // User has pressed 'Update'
            _updateClientAction.IsInformed = false;
            _updateClientAction.IsDownloading = false;

            Logic.RequestNewInput(_updateClientAction);

            Log.Info("Trigger version update");

            // A true result means the update started; on false the prompt returns to its informed
            // state with the error shown.
            if (_startUpdating(out var error))
            {
                return;
            }

            Log.Warn("Failed to start update package");
            _updateClientAction.ErrorMessage = error;
            _updateClientAction.IsInformed = true;
            _updateClientAction.IsDownloading = false;

            Logic.RequestNewInput(_updateClientAction);
        }
    }
}
