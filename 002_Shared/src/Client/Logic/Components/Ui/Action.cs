using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Base for pending user actions. State changes raise events, and entering UserInputReceived
    /// also raises OnUserInput.
    /// </summary>
    public abstract class Action : IAction
    {
        private ActionState _state;

        public event OnStateChangeDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event OnActivateDelegate OnActivate;
        public event OnDeactivateDelegate OnDeactivate;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        public ActionState State
        {
            get => _state;
            private set
            {
                // OnStateChange fires on every assignment, even when the value is unchanged, while
                // OnStateUpdated fires only on a real change.
                OnStateChange?.Invoke(value);
                if (_state != value)
                {
                    _state = value;
                    OnStateUpdated?.Invoke();
                    if (_state == ActionState.UserInputReceived)
                    {
                        OnUserInput?.Invoke();
                    }
                }
            }
        }

        public ErrorMessage ErrorMessage { get; set; }

        public ErrorMessage LogoutErrorMessage { get; set; }

        public List<string> GroupIds { get; set; } = new List<string>();

        protected Action()
        {
            _state = ActionState.WaitingForUserInput;
        }

        public virtual List<ErrorMessage> GetErrorMessages()
        {
            return new List<ErrorMessage> {ErrorMessage};
        }

        public virtual void RemoveErrorMessages()
        {
            ErrorMessage = null;
        }

        public void Finish()
        {
            State = ActionState.Done;
        }

        public void Activate()
        {
            OnActivate?.Invoke();
        }

        /// <summary>
        /// Error messages are dropped after listeners run, so a reactivated action starts with no
        /// stale errors.
        /// </summary>
        public void Deactivate()
        {
            OnDeactivate?.Invoke();
            RemoveErrorMessages();
        }

        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        public void Cancel()
        {
            State = ActionState.Cancelled;
            OnCancel?.Invoke();
        }

        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        /// <summary>
        /// Only the cancel and input handlers are cleared; the state and activation subscribers
        /// stay attached.
        /// </summary>
        public void ResetEvents()
        {
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
