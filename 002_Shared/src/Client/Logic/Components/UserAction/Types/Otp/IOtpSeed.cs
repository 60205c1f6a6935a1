using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Seed data that prepares the OTP actions.
    /// </summary>
    public interface IOtpSeed
    {
        void InitializeAction(OtpAction action , OtpRemedyHandler handler);
        /// <summary>
        /// Fills an onboarding OTP action with default data.
        /// </summary>
        void DefaultActionData(OnBoardingOtpAction action);
    }
}
