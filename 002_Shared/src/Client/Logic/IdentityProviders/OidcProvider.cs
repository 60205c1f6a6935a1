using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders;

[DataContract]
public class OidcProvider : IdentityProvider
{
    public override string AuthenticationFailureMessage => DisplayMessages.OidcFailed;

    [DataMember(Name = "type")]
    public override string Type => "OidcProvider";

    public string? IdToken { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? Username { get; set; }
    public string ClientId { get; private set; }
    public string AuthUrl { get; private set; }
    public string TokenUrl { get; private set; }
    public string? Scope { get; set; }
    public bool HasTokens => !string.IsNullOrEmpty(IdToken) && !string.IsNullOrEmpty(AccessToken);
    public override bool RequireUiAction => true;

    public OidcProvider(string name, string authUrl, string tokenUrl, string clientId, string? scope)
        : base(name)
    {
        AuthUrl = authUrl;
        TokenUrl = tokenUrl;
        ClientId = clientId;
        Scope = scope;
    }

    public override ILoginHandler CreateLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
        StatusProvider statusProvider, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        // Old id and access tokens are cleared before every new login handler, so each login gets
        // fresh ones.
        DiscardToken();
        return new ConnectOidcLoginHandler(sessionSettingsProvider, statusProvider, controllerLoginApi, secureStorage,
            providerHandlerFactory, loginData, this);
    }

    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
    {
        return factory.CreateOidcHandler(this, appSettings.BrowserHost, appSettings.AutoSaml, isRemedy);
    }

    public override LoginContract? CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name, 
            IdToken = IdToken,
            AccessToken = AccessToken,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName
        };
    }

    /// <summary>
    /// Reads the JWT payload, the second dot-separated part. It returns an empty string, never
    /// null, when the claim is missing or cannot be decoded.
    /// </summary>
    public static string? ParseUserName(string idToken)
    {
        var username = "";
        string[] tokenSegments = idToken.Split(".");
        if (tokenSegments != null && tokenSegments.Length >= 2)
        {
            try
            {
                var jToken = JObject.Parse(Base64UrlEncoder.Decode(tokenSegments[1]));
                if (jToken.TryGetValue("preferred_username", out var usernameOut))
                {
                    username = (string)usernameOut;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed parsing IdToken: {ex.Message}.");
            }
        }

        return username;
    }


    public override string? CreateDistinguishedOnBoardingCookieKey()
    {
        // A key is built only while both tokens are held, that is, before DiscardToken runs.
        if (IdToken is null || AccessToken is null)
        {
            return null;
        }
        // Because ParseUserName never returns null, the fallback is never used and a failed parse
        // gives an empty username, which returns null.
        Username = ParseUserName(IdToken) ?? Username;
        return string.IsNullOrEmpty(Username)
            ? null
            : CreateDistinguishedOnBoardingCookieKey(Username);
    }

    public override void DiscardToken()
    {
        // Only use id and access token once. If we connect more than once in a session then we need to acquire new tokens.
        IdToken = null;
        AccessToken = null;
    }

    public void UpdateDetails(ProviderNameObject providerNameObject)
    {
        // Null fields in the update keep the current values.
        AuthUrl = providerNameObject.AuthUrl ?? AuthUrl;
        TokenUrl = providerNameObject.TokenUrl ?? TokenUrl;
        Scope = providerNameObject.Scope ?? Scope;
        ClientId = providerNameObject.ClientId ?? ClientId;
    }
}
