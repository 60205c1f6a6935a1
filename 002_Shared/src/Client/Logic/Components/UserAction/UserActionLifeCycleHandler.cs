using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction
{
    /// <summary>
    /// Base for handlers that turn consumables into user actions and react when those actions are
    /// submitted. Each handler must ignore types it does not own, since all handlers see
    /// everything.
    /// </summary>
    public abstract class UserActionLifeCycleHandler
    {
        protected readonly UserActionLifeCycleLogic Logic;
        
        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual void Consume(IConsumable action, ConsumableProperties props)
        {
            
        }

        public virtual void Process(IUserAction action)
        {
            
        }

        /// <summary>
        /// Copies display properties and merges group ids into an action, then re-sends it only if
        /// something changed.
        /// </summary>
        void UpdateConsumableProps(IUserAction action, ConsumableProperties props, List<string> groupIds)
        {
            var requestAction = false;
            
            if (props != null)
            {
                action.ShowFullscreen = props.ShowFullscreen;
                action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
                action.Dismissable = props.Dismissible;
                requestAction = true;
            }

            if (groupIds != null)
            {
                foreach (var id in groupIds)
                {
                    // Group ids are added without duplicates.
                    if (!action.GroupIds.Contains(id))
                    {
                        action.GroupIds.Add(id);
                    }
                }

                requestAction = true;
            }

            if (!requestAction) return;
            
            // The current Processing flag is passed through so a refresh does not reset an action
            // already being processed.
            Logic.RequestNewInput(action, action.Processing);
            if (props == null || !props.ShowFullscreen)
                return;
            
            // Fullscreen is shown once, then the action is re-sent in normal mode.
            action.ShowFullscreen = false;
            Logic.RequestNewInput(action);
        }

        /// <summary>
        /// Reuses an existing action with the same id instead of showing a second one, only
        /// refreshing its properties and groups.
        /// </summary>
        protected void RequestAction(IUserAction action, ConsumableProperties props)
        {
            if (Logic.GetActionWithLock(action.Id, out var existingAction))
            {
                // Make sure the corresponding action is up to date
                UpdateConsumableProps(existingAction, props, action.GroupIds);
                return;
            }

            UpdateConsumableProps(action, props, null);
            action.OnStateUpdated += () =>
            {
                var state = action.State;

                // Submitted input is queued and handled later when Process runs, not on this
                // event.
                if (state == ActionState.UserInputReceived)
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                }

                if (state == ActionState.Done)
                {
                    Logic.FinishUserActionListener();
                }
            };

            action.OnCancel += () => { RemoveCancelledAction(action); };
            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            Logic.RequestNewInput(action);
        }

        protected void RemoveCancelledAction(IUserAction action)
        {
            // Splits the type name into words for the log, for example "ReasonAction" becomes
            // "Reason Action".
            var name = Regex.Replace(action.GetType().Name,
                "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
            Log.Info(
                $"{name} with message '{action.Message}' has been cancelled by the user.");

            Logic.RemoveRequest(action);
            Logic.FinishUserActionListener();
        }

        /// <summary>
        /// Shows a success check, then after 2000 ms removes the action and notifies the end
        /// listener on a thread-pool thread.
        /// </summary>
        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);
            Task.Delay(2000).ContinueWith(task =>
                {
                    Logic.RemoveRequest(action);
                    Logic.FinishUserActionListener();
                },
                TaskScheduler.Default);
        }
    }
}
