using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    #region Delegate Definitions

    /// <summary>
    /// Passes the new authorization data.
    /// </summary>
    public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);
    /// <summary>
    /// Passes the new authentication data.
    /// </summary>
    public delegate void ClaimsTokenUpdated(AuthenticationData authenticationData);
    public delegate void UntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken);

    #endregion

    /// <summary>
    /// How valid a token is.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        Expiring,
        Expired,
        NeedsRefresh
    }

    /// <summary>
    /// Keeps the claims and entitlement tokens and raises an event when they change.
    /// </summary>
    public interface ITokenProvider
    {
        event ClaimsTokenUpdated OnClaimsTokenUpdated;
        event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        event Action OnOverrideSrcUpdated;
        /// <summary>
        /// Raised once the claims token has expired.
        /// </summary>
        event Action OnClaimsTokenExpired;

        AuthenticationData AuthenticationData { get; set; }
        ClaimsToken ClaimsToken { get; set; }

        AuthorizationData AuthorizationData { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }

        string OverrideSrcIp { get; set; }

        /// <summary>
        /// Gets the entitlement token for one site.
        /// </summary>
        EntitlementToken GetEntitlementToken(string site);
        /// <summary>
        /// Returns true when the token with this id was refreshed.
        /// </summary>
        bool RefreshClaimsToken(string tokenId);
        /// <summary>
        /// `timeLeft` is the remaining lifetime reported for the token.
        /// </summary>
        bool UpdateTokenId(string tokenId, int timeLeft);

        /// <summary>
        /// Clears the stored tokens.
        /// </summary>
        void CleanUp();
    }

    /// <summary>
    /// A reader of the untrusted claims token that is notified when it changes.
    /// </summary>
    public interface IUntrustedClaimsTokenConsumer
    {
        event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
        UntrustedClaimsToken UntrustedClaimsToken { get; }
    }
}
