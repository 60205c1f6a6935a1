using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Runs the remedy steps against the identity provider and the controller.
    /// </summary>
    public interface IRemedyActionHandler 
    {
        /// <summary>
        /// Returns false when validation fails; `errorMessage` then holds the message to show.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
        /// <summary>
        /// `canceled` is passed by reference so a cancellation during the call can be seen by the
        /// caller.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);
        /// <summary>
        /// Returns true when the seed was created; `otpSeed` is set through the out parameter.
        /// </summary>
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
        ProviderNameObject FetchIdentityProviderById(Guid id);
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);
        /// <summary>
        /// Checks the OTP during onboarding against the seed issued earlier and returns the
        /// controller's response.
        /// </summary>
        PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed ,string otp, ref bool canceled);
    }
}
