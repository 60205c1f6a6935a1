using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Action that can be busy in the background; reaching Done or Cancelled always clears
    /// Processing.
    /// </summary>
    public abstract class ProcessingAction : Action, IProcessingAction
    {
        public event ProcessingDoneDelegate OnProcessingDone;
        private bool _processing;

        public bool Processing
        {
            get => _processing;
            // OnProcessingDone fires on every assignment of false, even when already false.
            set
            {
                _processing = value;
               
                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        protected ProcessingAction()
        {
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state == ActionState.Done || state == ActionState.Cancelled)
            {
                Processing = false;
            }
        }

        /// <summary>
        /// Processing is set before Submit so OnUserInput handlers already see the action as busy.
        /// </summary>
        protected void SubmitWithProcessing()
        {
            Processing = true;
            Submit();
        }
    }
}
