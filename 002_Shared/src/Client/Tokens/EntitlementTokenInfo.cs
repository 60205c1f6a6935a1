using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Decoded fields of an entitlement token, including the addresses allocated to this client.
    /// </summary>
    public struct EntitlementTokenInfo
    {
        public string TokenId { get; }
        public string AllocatedIpv4 { get; }
        public string AllocatedIpv6 { get; }
        public DateTime ExpirationTime { get; }

        /// <summary>
        /// The parameter is named expires but is stored in ExpirationTime.
        /// </summary>
        public EntitlementTokenInfo(string tokenId, string allocatedIpv4, string allocatedIpv6, DateTime expires)
        {
            TokenId = tokenId;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            ExpirationTime = expires;
        }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, ExpirationTime: {ExpirationTime}";
        }
    }
}
