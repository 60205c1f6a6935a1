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
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders;

[DataContract]
public abstract class IdentityProvider
{
    public abstract string AuthenticationFailureMessage { get; }

    public abstract LoginContract? CreateAuthenticationContract(DeviceInfo deviceInfo);

    public abstract ILoginHandler CreateLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
        StatusProvider statusProvider, IControllerLoginApi controllerLoginApi,
        ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager,
        ISecureStorage secureStorage, LoginData loginData);

    public abstract ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings,
        bool isRemedy);
        
    public abstract string? CreateDistinguishedOnBoardingCookieKey();

    /// <summary>
    /// Each subclass overrides this; IdentityProviderConverter reads it to choose the concrete
    /// type.
    /// </summary>
    [DataMember(Name = "type")]
    public virtual string Type => "";

    [DataMember(Name = "name")]
    public string Name { get; }

    protected IdentityProvider(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Create a default identity provider from the contract received during the service discovery.
    /// </summary>
    /// <param name="contract">Service discovery contract</param>
    /// <returns>IdentityProvider</returns>
    /// <exception cref="ErrorMessageException">When provider type is not implemented</exception>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        // The match ignores case. Several backend types map to one provider class; any unknown
        // type is logged and rejected.
        switch (contract.Type.ToLower())
        {
            case "radius":
            case "localdatabase":
            case "ldap":
            case "credentials":
                // Password-based types start with empty credentials and remember-me switched off.
                return new CredentialProvider(contract.Name, false, new Credentials());
            case "saml":
                return new SamlProvider(contract.Name, null, contract.RedirectUrl);
            case "oidc":
                return new OidcProvider(contract.Name, contract.AuthUrl, contract.TokenUrl, contract.ClientId, contract.Scope);
            case "ldapcertificate":
            case "certificate":
                return new CertificateProvider(contract.Name, contract.CertificatePriorities);
            default:
                Log.Warn("Unimplemented provider: " + contract.Type.ToLower());
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }
    }

    /// <summary>
    /// The provider might require some user input for e.g. entering a pin.
    /// </summary>
    public virtual bool RequireUiAction => false;

    public virtual void DiscardToken()
    {
    }
        
    /// <summary>
    /// For example, provider "corp" and user "ann" give "corp-ann".
    /// </summary>
    public string CreateDistinguishedOnBoardingCookieKey(string username)
    {
        return Name + "-" + username;
    }
}
