using System;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// Which claim a remedy applies to and which identity provider serves it.
    /// </summary>
    public class RemedyProperties
    {
        public string ClaimSuffix { get; }

        public Guid ProviderId { get; }
        
        public string DisplayName { get; }

        public RemedyProperties(string claimSuffix, Guid providerId, string displayName = null)
        {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        public RemedyProperties(string claimsSuffix, string providerId, string displayName = null)
        {
            ClaimSuffix = claimsSuffix;
            // A null id means Guid.Empty, which selects the current provider; a string that is not
            // a valid Guid throws FormatException.
            ProviderId = providerId == null ? Guid.Empty : new Guid(providerId);
            DisplayName = displayName;
        }

        public override string ToString()
        {
            return $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
        }
    }
}
