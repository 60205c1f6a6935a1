using System;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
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
public class CertificateProvider : IdentityProvider, Interfaces.IRememberMe
{
    public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;

    [DataMember(Name = "type")]
    public override string Type => "CertificateProvider";

    [DataMember(Name = "secureCertificate")]
    public SecureCertificate? SecureCertificate { get; set; }
    
    // This provider is built from the Native API only. Hence, this is not data that should be serialized.
    public SignedData? SignedData { get; set; }
    
    public List<CertificatePrioritiesContract>? CertificatePriorities { get; set; }
        
    public CertificateProvider(
        string name, 
        List<CertificatePrioritiesContract>? certificatePriorities = null):
        base(name)
    {
        CertificatePriorities = certificatePriorities;
    }

    /// <summary>
    /// Sign challenge data using certificate
    /// </summary>
    /// <exception cref="CryptographicException"></exception>
    public SignedData? CreateSignedData(SecureString? pin = null)
    {
        if (SecureCertificate is null)
        {
            throw new CryptographicException(DisplayMessages.CertificateSignError);
        }

        // The signed payload is the certificate's UTC time, sent in Base64 as Data next to the
        // signature.
        byte[] signableData = SecureCertificate.GetUtcTime();

        string data = Convert.ToBase64String(signableData);

        byte[]? signature;
        try
        {
            signature = SecureCertificate.SignData(signableData, pin);
        }
        catch (Exception e)
        {
            // A failure while using a stored PIN gets its own exception type, so the caller can
            // tell it apart from other signing errors.
            if (pin is not null)
            {
                throw new CryptographicCachedPinException(e.Message);
            }
            throw;
        }
            
        // A missing DER or signature is reported the same way as a missing certificate.
        byte[]? der = SecureCertificate?.FetchDer();

        if (der is null || signature is null)
        {
            throw new CryptographicException(DisplayMessages.CertificateSignError);
        }

        string signatureString = Convert.ToBase64String(signature);
        string certificateString = Convert.ToBase64String(der);

        return new SignedData
        {
            Data = data,
            Certificate = certificateString,
            Signature = signatureString
        };
    }
        
    public SmartCardProperties GetSmartCardProperties()
    {
        return SecureCertificate!.GetSmartCardProperties();
    }

    public override LoginContract? CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        // A SignedData supplied from outside takes priority and is used unchanged; the PIN is
        // disposed either way.
        var pin = SecureCertificate?.FetchCertificatePin();
        
        var signedData = SignedData ?? CreateSignedData(pin);
        
        // The PIN is fetched even when SignedData is already set; it is disposed here after
        // signing or when it was not needed.
        pin?.Dispose();

        return new LoginContract
        {
            ProviderName = Name,
            DeviceId = deviceInfo.DeviceId,
            Platform = deviceInfo.Platform,
            Hostname = deviceInfo.MachineName,
            SignedData = signedData,
        };
    }

    /// <summary>
    /// Without a certificate, UI action is assumed to be needed.
    /// </summary>
    public override bool RequireUiAction => SecureCertificate?.RequiresPin ?? true;

    /// <summary>
    /// Always reads false. Setting true clears RequiresPin, so stored PIN use is governed by the
    /// certificate instead.
    /// </summary>
    public bool RememberMe
    {
        get => false;
        set
        {
            if (SecureCertificate == null)
            {
                return;
            }

            SecureCertificate.RequiresPin = !value;
        }
    }
        
    public override void DiscardToken()
    {
        SignedData = null;
    }
        
    /// <summary>
    /// Throws if no certificate or certificate name is set.
    /// </summary>
    public override string? CreateDistinguishedOnBoardingCookieKey()
    {
        return CreateDistinguishedOnBoardingCookieKey(SecureCertificate!.Name!);
    }

    public override ProviderHandler CreateHandler(ProviderHandlerFactory factory, AppSettings appSettings, bool isRemedy)
    {
        return factory.CreateCertificateHandler(this);
    }

    public override ILoginHandler CreateLoginHandler(ISessionSettingsProvider sessionSettingsProvider,
        StatusProvider statusProvider, IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        return new ConnectCertificateLoginHandler(sessionSettingsProvider, statusProvider, controllerLoginApi, 
            this, settingsManager, secureStorage, loginData, loginData.IdentityProvider as CertificateProvider);
    }

    public override string ToString()
    {
        return "Certificate: " + SecureCertificate?.Name;
    }
}
