using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Thrown when the server indicates that either the device or web doesn't have the latest Entitlement token available.
    /// This information should indicate to the upper layers that they may download a new Entitlement token and try again.
    /// </summary>
    public class NewEntitlementTokenRequiredException : TokenException
    {
        /// <summary>
        /// Carries the id of the outdated entitlement token, so callers know which token to replace
        /// before retrying.
        /// </summary>
        public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) : 
            base(message, innerException, tokenId)
        {
        }
    }
}
