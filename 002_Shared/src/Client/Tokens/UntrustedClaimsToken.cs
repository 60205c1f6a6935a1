using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The device claims the client reports about itself (unsigned). Claims may be added from
    /// several threads; Plain is the lock that guards them. Two tokens are equal when their claims
    /// are.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public const string ReasonClaim = "reason";

        public ComparableDictionary Plain { get; } = new ComparableDictionary(new Dictionary<string, object>());

        public void AddClaim(string name, object value)
        {
            lock (Plain)
            {
                Plain[name] = value;
            }
        }

        public void AddClaims(ComparableDictionary claims)
        {
            foreach (var claim in claims)
            {
                AddClaim(claim.Key, claim.Value);
            }
        }

        /// <summary>
        /// Reasons the user gave are kept under one "reason" claim, one entry per claim suffix; a
        /// new dictionary is made each time, so a token that shares the old one keeps it.
        /// </summary>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            lock (Plain)
            {
                var reasons = Plain.TryGetValue(ReasonClaim, out var old) && old is Dictionary<string, object> oldReasons
                    ? new ComparableDictionary(oldReasons)
                    : new ComparableDictionary(new Dictionary<string, object>());
                reasons[claimSuffix] = value;
                Plain[ReasonClaim] = reasons;
            }
        }

        /// <summary>
        /// A copy of the claims taken under the lock, safe to read while claims are still added.
        /// </summary>
        public ComparableDictionary Snapshot()
        {
            lock (Plain)
            {
                return new ComparableDictionary(Plain);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is UntrustedClaimsToken other && (ReferenceEquals(this, other) || Snapshot().Equals(other.Snapshot()));
        }

        public override int GetHashCode()
        {
            return Snapshot().Count;
        }
    }
}
