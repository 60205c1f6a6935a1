using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        /// <summary>
        /// Failures that are not invalid input show an internal error; push and FIDO2 failures
        /// show an additional-authentication message; all others show an invalid-code message.
        /// </summary>
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isInvalidInput)
        {
            var message = DisplayMessages.InvalidOtp;
            if (!isInvalidInput)
            {
                message = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                message = DisplayMessages.AdditionalAuthenticationFailed;
            }

            return message;
        }
    }
}
