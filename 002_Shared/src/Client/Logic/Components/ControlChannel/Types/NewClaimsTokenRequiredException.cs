using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Thrown when the server indicates that either the device or web doesn't have the latest token available.
    /// This information should indicate to the upper layers that they may download a new token and try again.
    /// </summary>
    public class NewClaimsTokenRequiredException : TokenException
    {
        /// <summary>
        /// Carries the id of the outdated claims token, so callers know which token to replace
        /// before retrying.
        /// </summary>
        public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : 
            base(message, innerException, tokenId)
        {
        }
    }
}
