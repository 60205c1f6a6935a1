using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRenewal : ITokenAction
    {
        /// <summary>
        /// timeLeft is passed to the token provider unchanged; no unit conversion is done here.
        /// </summary>
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public int TimeLeft { get; }
        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString()
        {
            // TimeLeft is not included in this log text.
            return $"TokenId: {TokenId}, Type: {Type}";
        }
    }
}
