/*
 * Builds the handler objects that run sign-in for SAML, OIDC and certificate identity providers.
 * Each handler it builds receives the factory's secure storage, its shared
 * ExternalAuthenticationHandler, or both. CreateProviderHandler passes the factory itself to the
 * provider, which can then call one of the typed Create methods.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory
{
    private readonly ISecureStorage _secureStorage;
    private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;

    /// <summary>
    /// Builds a new ExternalAuthenticationHandler, so only handlers from this factory share it.
    /// </summary>
    public ProviderHandlerFactory(ISecureStorage secureStorage) : this(secureStorage, new ExternalAuthenticationHandler())
    {
    }

    public ProviderHandlerFactory(ISecureStorage secureStorage, ExternalAuthenticationHandler externalAuthenticationHandler)
    {
        _secureStorage = secureStorage;
        _externalAuthenticationHandler = externalAuthenticationHandler;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider provider, AppSettings appSettings, bool isRemedy = false)
    {
        // Passes this factory to the provider so the provider can build its own handler; isRemedy
        // defaults to false.
        return provider.CreateHandler(this, appSettings, isRemedy);
    }

    public SamlHandler CreateSamlHandler(SamlProvider samlProvider, bool autoSaml, bool isRemedy)
    {
        // SAML handlers get no secure storage, unlike the OIDC and certificate handlers.
        return new SamlHandler(samlProvider, _externalAuthenticationHandler, autoSaml, isRemedy);
    }

    public OidcHandler CreateOidcHandler(OidcProvider oidcProvider, string browserHost, bool autoSaml, bool isRemedy)
    {
        return new OidcHandler(oidcProvider, _externalAuthenticationHandler, _secureStorage, autoSaml, isRemedy, browserHost);
    }

    public CertificateHandler CreateCertificateHandler(CertificateProvider provider)
    {
        return new CertificateHandler(provider, _secureStorage);
    }
}
