using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class NoSeed : IOtpSeed
    {
        private readonly string _inputType;

        public NoSeed(string inputType)
        {
            _inputType = inputType;
        }

        /// <summary>
        /// Only sets the input type; no background task is started, so the action just waits for
        /// typed input.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.InputType = _inputType;
            handler.RequestNewInput(action);
        }

        /// <summary>
        /// Onboarding gets the same input type as the sign-in step.
        /// </summary>
        public void DefaultActionData(OnBoardingOtpAction action)
        {
            action.InputType = _inputType;
        }
    }
}
