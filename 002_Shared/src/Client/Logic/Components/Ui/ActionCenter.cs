using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Holds the one list of pending actions and app shortcuts. Every change to the list should end
    /// with OnPendingConsumerActionsUpdated so consumers can refresh.
    /// </summary>
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;
        private AppShortcutStore _appShortcutStore;

        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCancelledDelegate OnAppCancelled;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event WeblinkActivatedDelegate OnSendSamlLink;
        public event SendCurrentStateDelegate OnSendCurrentState;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        /// <summary>
        /// Background tasks of one-time-password actions are stopped before the list is cleared, so
        /// none outlive their action.
        /// </summary>
        public void CleanUp()
        {
            foreach (var action in _actions)
            {
                (action as OtpAction)?.StopTask();
            }

            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            var succeeded = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, succeeded);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        /// <summary>
        /// The cancel event is raised even when no action matches the id. Only dismissable actions
        /// leave the list, but the action is always deactivated.
        /// </summary>
        public void AppCancelled(string id)
        {
            OnAppCancelled?.Invoke(id);
            var userAction = GetUserActionFromId(id);
            if (userAction == null) return;
            userAction.Deactivate();
            if (userAction.Dismissable) RemoveRequest(userAction);
            SendCurrentState();
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }
        
        public void SendSamlLink(string url)
        {
            OnSendSamlLink?.Invoke(url);
        }

        public void ActivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);
            if (userAction == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            userAction.Activate();
        }

        public void DeactivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);
            if (userAction == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            userAction.Deactivate();
            // Unsupported actions leave the list on deactivation; others stay pending.
            if (userAction.NotSupported) RemoveRequest(userAction);
            SendCurrentState();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            return _actions.Where(action => action is IUserAction).Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            return new List<IAction>(_actions);
        }

        /// <summary>
        /// Adds the action if it is new, then always resets it to waiting and notifies consumers,
        /// so calling it again re-arms an existing action.
        /// </summary>
        public void RequestNewInput(IAction action)
        {
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Log.Debug($"Request new input for '{action.PrintClassName()}'");
            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var silently = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
            }

            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            // Removing one grouped action also removes every action that shares any of its group
            // ids. Duplicate entries in actionsInGroup are harmless because List.Remove of a
            // missing item returns false.
            try
            {
                var actionsInGroup = new List<IAction>();
                foreach (var groupId in action.GroupIds)
                {
                    actionsInGroup.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
                }

                foreach (var actionInGroup in actionsInGroup)
                {
                    _actions.Remove(actionInGroup);
                }
                _actions.Remove(action);
            }
            catch (System.ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed.");
                return;
            }

            // Finish runs only after removal succeeded. With silent set the action still becomes
            // Done, but consumers are not notified.
            action.Finish();
            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private void AddAction(IAction action)
        {
            // A grouped user action whose id is already pending is merged: its new group ids go
            // onto the existing action, and the new instance is not added.
            if (action is IUserAction userAction)
            {
                if (userAction.GroupIds.Count > 0)
                {
                    var existingAction = GetUserActionFromId(userAction.Id);
                    if (existingAction != null)
                    {
                        userAction.GroupIds.ForEach(e =>
                        {
                            if (!existingAction.GroupIds.Contains(e))
                            {
                                existingAction.GroupIds.Add(e);
                            }
                        });
                        return;
                    }
                }
            }

            // Only one client-update action is kept; the newest replaces the earlier ones.
            if (action is NewClientUpdateAction)
            {
                var existingAppUpdateActions = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var appUpdateActionToRemove in existingAppUpdateActions)
                {
                    _actions.Remove(appUpdateActionToRemove);
                }
            }

            _actions.Add(action);
        }

        /// <summary>
        /// With no group ids this is a reference or Equals match in the list. With group ids it
        /// also requires GroupIds.Equals, which for List&lt;string&gt; compares references, not
        /// contents.
        /// </summary>
        private bool ActionAlreadyExist(IAction action)
        {
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }

            var found = _actions.Find(a => a.Equals(action));
            if (found == null)
            {
                return false;
            }

            return action.GroupIds.Equals(found.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        private void NotifyActionUpdated(IAction action)
        {
            if (action != null) NotifyOnPendingConsumerActionsUpdated();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}
