using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Onboarding cannot be answered by the service and always throws.
    /// </summary>
    public abstract class OnboardingLoginAction : LoginAction
    {
        public override void ServiceResponse(IConfiguratorManager configurationManager) =>
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
}
