using System.Runtime.Serialization;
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
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

[DataContract]
public class CredentialProvider : IdentityProvider, Interfaces.IRememberMe
{
    /// <summary>
    /// Serialized, so the remember-me choice is kept together with the provider.
    /// </summary>
    private bool _rememberMe;

    public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

    [DataMember(Name = "type")]
    public override string Type => "CredentialProvider";

    /// <summary>
    /// If true us the stored credentials when authenticating.
    /// </summary>
    [DataMember(Name = "rememberMe")]
    public bool RememberMe { get => _rememberMe; set => _rememberMe = value; }

    public Credentials Credentials { get; set; }
    
    public override bool RequireUiAction => false;

    public CredentialProvider(string name, bool rememberMe, Credentials credentials)
        :base(name)
    {
        RememberMe = rememberMe;
        Credentials = credentials;
    }

    /// <summary>
    /// Username and password are sent as they are stored in Credentials; Credentials must be set.
    /// </summary>
    public override LoginContract? CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            Username = Credentials.Username,
            Password = Credentials.Password,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName
        };
    }

    public override ILoginHandler CreateLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
        StatusProvider statusProvider, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        return new ConnectCredentialsLoginHandler(sessionSettingsProvider, statusProvider, controllerLoginApi,
            secureStorage, settingsManager, loginData, this);
    }

    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
    {
        return new CredentialHandler(this);
    }

    /// <summary>
    /// Keyed by username, so the same provider with different users gives different cookie keys.
    /// </summary>
    public override string CreateDistinguishedOnBoardingCookieKey()
    {
        return CreateDistinguishedOnBoardingCookieKey(Credentials.Username);
    }

    public override string ToString()
    {
        return $"{nameof(RememberMe)}: {RememberMe}, {nameof(Credentials)}: {Credentials}";
    }
}
