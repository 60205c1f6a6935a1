using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Raw holds the server's removal reason string as received.
    /// </summary>
    public class SessionRemoved : IControlChannelAction
    {
        public string Raw { get; }
        public ControlChannelType Type => ControlChannelType.SessionRemoved;

        public SessionRemoved(string raw)
        {
            Raw = raw;
        }

        /// <summary>
        /// The label says Token, but Raw holds the removal reason.
        /// </summary>
        public override string ToString()
        {
            return $"[SessionRemoved: Token '{Raw}']";
        }
    }
}
