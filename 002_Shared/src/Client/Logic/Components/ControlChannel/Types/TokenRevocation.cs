using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRevocation : ITokenAction
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; }

        public string Reason { get; }

        public int TimeLeft { get; }

        public ControlChannelType Type => ControlChannelType.Revocation;

        public override string ToString()
        {
            return $"TokenId: {TokenId}, Type: {Type}, Reason: {Reason}";
        }
    }
}
