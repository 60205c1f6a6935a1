using System;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders;

[DataContract]
public class SamlProvider : IdentityProvider
{
    public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;
    public string? Username { get; set; }

    [DataMember(Name = "type")]
    public override string Type => "SamlProvider";

    public string? Token { get; set; }
    public string? RedirectUrl { get; set; }

    public SamlProvider(string name, string? token, string redirectUrl)
        : base(name)
    {
        RedirectUrl = redirectUrl;
        Token = token;
    }

    public override ILoginHandler CreateLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
        StatusProvider statusProvider, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        DiscardToken();
        return new ConnectSamlLoginHandler(sessionSettingsProvider, statusProvider, controllerLoginApi
          , providerHandlerFactory, loginData, this);
    }

    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
    {
        return factory.CreateSamlHandler(this, appSettings.AutoSaml, isRemedy);
    }

    public override LoginContract? CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name, 
            SAMLResponse = Token,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName
        };
    }

    public override void DiscardToken()
    {
        Token = null;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey()
    {
        if (Token is null)
        {
            return null;
        }

        // A cached username skips decoding the token again.
        if (!string.IsNullOrEmpty(Username))
        {
            return CreateDistinguishedOnBoardingCookieKey(Username);
        }
            
        // Throws FormatException if the token is not valid Base64.
        var rawSamlPayload = Convert.FromBase64String(Token);
        var decodedPayload = Encoding.UTF8.GetString(rawSamlPayload, 0, rawSamlPayload.Length);

        // Matches a NameID element with or without a namespace prefix. The lazy group takes the
        // first element's content.
        const string pattern = @"<(?:[^>]*:)?NameID(?:\s[^>]*)?>(.+?)<\/(?:[^>]*:)?NameID>";
        var match = Regex.Match(decodedPayload, pattern);
        if (!match.Success)
        {
            return null;
        }

        var nameId = match.Groups[1].Value;
        Username = nameId;
        return CreateDistinguishedOnBoardingCookieKey(nameId);
    }
}
