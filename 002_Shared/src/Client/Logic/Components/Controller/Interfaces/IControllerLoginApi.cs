using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The login flow against the controller.
    /// </summary>
    public interface IControllerLoginApi
    {
        /// <summary>
        /// InitializeController must succeed before the other calls can be used.
        /// </summary>
        bool IsControllerInitialized();
        /// <summary>
        /// Checks the controller against the CA fingerprint and returns the identity provider
        /// together with the CA certificate it received.
        /// </summary>
        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, out IdentityProvider identityProvider, out string newCertificate);
        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);
        /// <summary>
        /// `canceled` is passed by reference, so the caller can see a cancellation that happened
        /// during the call.
        /// </summary>
        void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled);
        IOtpSeed InitializeOnBoardingOtpSeed();
        /// <summary>
        /// Clears the login state.
        /// </summary>
        void CleanUp();
        ProviderNameObject GetProviderDetails(string providerName);
    }
}
