using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class FIDO2Otp : IOtpSeed
    {
        public string Challenge { get; }
        public bool IsRegistrationFlow { get; }

        public FIDO2Otp(string challenge, bool isRegistrationFlow)
        {
            Challenge = challenge;
            IsRegistrationFlow = isRegistrationFlow;
        }

        /// <summary>
        /// Flags the action as a hardware-key step and marks it busy before the task starts, so
        /// listeners see it as processing from the first update.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.FIDO2 = true;
            action.Processing = true;
            handler.StartFIDO2OtpTask(action, this);
            handler.RequestNewInput(action);
        }

        /// <summary>
        /// Intentionally leaves onboarding data untouched; a hardware-key step has nothing to
        /// prefill.
        /// </summary>
        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
