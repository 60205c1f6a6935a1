using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class PushOtp : OtpSeedWithTimeout
    {
        public bool SendPassword { get; }

        public PushOtp(bool sendPassword, int timeout)
        {
            SendPassword = sendPassword;
            Timeout = timeout;
        }

        /// <summary>
        /// The task is started before the input request, so the action is already processing when
        /// it is added to the pending list.
        /// </summary>
        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Timeout = Timeout;
            action.SendPassword = SendPassword;
            action.Push = true;
            action.Processing = true;
            handler.StartOtpTask(action);
            handler.RequestNewInput(action);
        }

        /// <summary>
        /// Push needs no onboarding data.
        /// </summary>
        public override void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
