using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Decoded fields of a claims token.
    /// </summary>
    public struct ClaimsTokenInfo
    {
        public ClaimsTokenInfo(string tokenId, string distinguishedName, string username, DateTime expirationTime)
        {
            TokenId = tokenId;
            DistinguishedName = distinguishedName;
            Username = username;
            ExpirationTime = expirationTime;
        }

        public string TokenId { get; }

        public string DistinguishedName { get; }

        public string Username { get; }

        public DateTime ExpirationTime { get; }

        /// <summary>
        /// Username is left out of the string form.
        /// </summary>
        public override string ToString()
        {
            return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, ExpirationTime: {ExpirationTime}";
        }
    }
}
