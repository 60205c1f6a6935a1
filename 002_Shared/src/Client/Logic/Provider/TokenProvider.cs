using System;
using System.Collections.Generic;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Store and throw events when tokens have changed
/// </summary>
public class TokenProvider : ITokenProvider
{
    private AuthorizationData? _authorizationData;
    private TokenValidity _claimsTokenValidity;
    private AuthenticationData? _authenticationData;
    private string? _overrideSrcIp;

    #region Events
        
    /// <summary>
    /// Invoked when the tokens has been refrehsed
    /// </summary>
    public event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        
    /// <summary>
    /// Invoked when new claims token has been applied.
    /// </summary>
    public event ClaimsTokenUpdated OnClaimsTokenUpdated;
        
    /// <summary>
    /// Notify when the source address for spa changed
    /// </summary>
    public event Action OnOverrideSrcUpdated;

    /// <summary>
    /// Invoked when the claims token has expired. This will invoke creation of a new one
    /// </summary>
    public event Action OnClaimsTokenExpired;
    #endregion
        
    public TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>
    /// Setting Expired raises OnClaimsTokenExpired only while authentication data exists, so
    /// clearing everything does not ask for a new token.
    /// </summary>
    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            _claimsTokenValidity = value;

            if (_authenticationData != null && _claimsTokenValidity == TokenValidity.Expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    /// <summary>
    /// Revoke storage
    /// </summary>
    private Dictionary<string, DateTime> RevocationTime { get; }

    /// <summary>
    /// Complete auth info with claims token and identity provider info
    /// </summary>
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            OnClaimsTokenUpdated?.Invoke(value);
        }
    }
    
    public ClaimsToken? ClaimsToken
    {
        get => AuthenticationData?.ClaimsToken;
        set
        {
            // Validity is set before the data changes, so an expiry handler still sees the old
            // authentication data.
            ClaimsTokenValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
            if (value == null)
            {
                AuthenticationData = null;
            }
            else
            {
                // A non-null token needs AuthenticationData to be set first; otherwise this throws
                // a NullReferenceException.
                AuthenticationData!.ClaimsToken = value;
            }
            
            // Listeners are notified twice on this path: once by the AuthenticationData setter
            // when it is cleared, and again here.
            OnClaimsTokenUpdated?.Invoke(AuthenticationData);
        }
    }

    /// <summary>
    /// Entitlement token containing tunnel configs per site
    /// </summary>
    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            // Any assignment, null included, marks entitlement tokens as valid, but listeners hear
            // only about non-null data.
            EntitlementTokensValidity = TokenValidity.Valid;
            _authorizationData = value;
            NotifyOnEntitlementTokensUpdated(value);
        }
    }

    /// <summary>
    /// we pass this to the SPA middleware, so it doesn't rely on the default IP but can be
    /// overridden (because of port forwarding)
    /// </summary>
    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var oldValue = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != oldValue)
            {
                OnOverrideSrcUpdated?.Invoke();
            }   
        }
    }

    public TokenProvider()
    {
        RevocationTime = new Dictionary<string, DateTime>();
    }

    /// <summary>
    /// Clearing the claims token also clears the authentication data, and raises
    /// OnClaimsTokenExpired only if that data was present.
    /// </summary>
    public void CleanUp()
    {
        RevocationTime.Clear();
        ClaimsToken = null;
        AuthorizationData = null;
    }

    /// <summary>
    /// Only the current claims token can be flagged; an unknown or stale id returns false and
    /// changes nothing.
    /// </summary>
    public bool RefreshClaimsToken(string tokenId)
    {
        if (ClaimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        ClaimsTokenValidity = TokenValidity.NeedsRefresh;
        return true;
    }

    public bool UpdateTokenId(string tokenId, int timeLeft)
    {
        Log.Debug($"UpdateTokenId '{tokenId}'");

        // A timeLeft of zero means expired now; any other value, including a negative one, means
        // it needs a refresh.
        var validity = timeLeft == 0 ? TokenValidity.Expired : TokenValidity.NeedsRefresh;

        if (CheckIfTokenIdMatchClaimsToken(tokenId))
        {
            // A claims token match also moves the entitlement tokens, because they follow the
            // claims token's state.
            StoreRevocationTime(tokenId, timeLeft);
            ClaimsTokenValidity = validity;
            EntitlementTokensValidity = validity;
        }
        else if (CheckIfTokenIdMatchEntitlementToken(tokenId))
        {
            EntitlementTokensValidity = validity;
        }
        else
        {
            Log.Info("Token has already been updated. Nothing more to do.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Throws if no authorization data is stored. It returns the first token whose site name
    /// matches, or null.
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string? site)
    {
        return AuthorizationData!.Tokens.Find(token => token.SiteInfo.Name == site);
    }

    private void StoreRevocationTime(string tokenId, int time)
    {
        lock (RevocationTime)
        {
            // The first deadline per token wins; later updates for the same id do not move it. For
            // example, timeLeft 300 gives now plus five minutes.
            if (!RevocationTime.ContainsKey(tokenId))
            {
                var deadline = DateTime.Now + TimeSpan.FromSeconds(time);
                RevocationTime.Add(tokenId, deadline);
            }
        }
    }

    private bool CheckIfTokenIdMatchClaimsToken(string tokenId)
    {
        Log.Debug($"Incoming tokenId '{tokenId}', current claimsTokenId '{ClaimsToken?.Info.TokenId}'");

        return ClaimsToken?.Info.TokenId == tokenId;
    }

    private bool CheckIfTokenIdMatchEntitlementToken(string tokenId)
    {
        // Throws if no authorization data is stored.
        foreach (var entitlementToken in AuthorizationData.Tokens)
        {
            Log.Debug($"Incoming TokenId '{tokenId}', current entitlementTokenId '{entitlementToken.TokenInfo.TokenId}'");
            if (entitlementToken.TokenInfo.TokenId == tokenId)
            {
                return true;
            }
        }

        return false;
    }

    private void NotifyOnEntitlementTokensUpdated(AuthorizationData? authorizationData)
    {
        if (authorizationData != null)
        {
            OnEntitlementTokensUpdated?.Invoke(authorizationData);
        }
    }
}
