using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Thrown when the server indicates that either the device or web is unable to verify the token.
    /// This information should indicate to the upper layers that they may download a new token and try again.
    /// </summary>
    public class ClaimsTokenNeedsRefreshException : TokenException
    {
        /// <summary>
        /// Carries the id of the token that could not be verified, so callers can tell which token
        /// to refresh.
        /// </summary>
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException, string tokenId) : 
            base(message, innerException, tokenId)
        {
        }
    }
}
