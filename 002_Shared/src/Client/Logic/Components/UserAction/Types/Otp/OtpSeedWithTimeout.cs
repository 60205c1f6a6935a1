using Shared.Client;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Base for seeds that bound how long the user has to respond; subclasses set Timeout in their
    /// constructors.
    /// </summary>
    public abstract class OtpSeedWithTimeout : IOtpSeed
    {
        public int Timeout { get; protected set; }

        public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);
        public abstract void DefaultActionData(OnBoardingOtpAction action);
    }
}
