using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Thrown when the server indicates that the token that was used to connect, isn't valid.
    /// </summary>
    public abstract class TokenException : Exception
    {
        /// <summary>
        /// Id of the token the server rejected, kept so callers can act on that specific token.
        /// </summary>
        public string TokenId { get; }

        protected TokenException(string message, Exception innerException, string tokenId) : base(message, innerException)
        {
            TokenId = tokenId;
        }
    }
}
