using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Shared state handed between login handlers, including the onboarding OTP seed and message
    /// set when the server asks for OTP enrollment.
    /// </summary>
    public class LoginData
    {
        public List<IConsumable> Consumables { get; } = new List<IConsumable>();
        public ControllerUrl ControllerUrl { get; set; }
        public IdentityProvider IdentityProvider { get; set; }
        public IOtpSeed OnBoardingOtpSeed { get; set; }
        public string OnBoardingOtpMessage { get; set; }
        /// <summary>
        /// Set by LoginLogic before each new login round; false in PLAP mode or when credentials
        /// are removed on logout.
        /// </summary>
        public bool UseStoredCredentials { get; set; }
    }
}
