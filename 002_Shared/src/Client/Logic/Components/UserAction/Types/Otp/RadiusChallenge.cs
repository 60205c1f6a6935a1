using System.Net;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class RadiusChallenge : OtpSeedWithTimeout
    {
        /// <summary>
        /// Token in UI message templates that ReplaceRadiusMessagePlaceholder swaps for the
        /// server's challenge text.
        /// </summary>
        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

        private string ResponseMessage { get; }
        public string State { get; }
        public string InputType { get; }

        public RadiusChallenge(string responseMessage, string state, int timeout, string inputType)
        {
            ResponseMessage = responseMessage;
            State = state;
            Timeout = timeout;
            InputType = inputType;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            // The RADIUS state is stored on the action so the response can be sent back with the
            // matching challenge.
            action.RadiusState = State;
            action.Timeout = Timeout;
            action.InputType = InputType;
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
        }

        /// <summary>
        /// A null message returns null. If the seed is not a RadiusChallenge or has no message, the
        /// placeholder becomes an empty string. The text is HTML-encoded before line breaks become
        /// &lt;br/&gt;, so only those tags survive; "a\r\nb" becomes "a&lt;br/&gt;b". "\r\n" is
        /// replaced first so it turns into one break, not two.
        /// </summary>
        public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
        {
            return message?.Replace(RadiusMessagePlaceholder, WebUtility.HtmlEncode((seed as RadiusChallenge)?.ResponseMessage)?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
        }
    }
}
