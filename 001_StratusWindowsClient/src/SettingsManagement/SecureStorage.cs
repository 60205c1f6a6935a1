using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Cryptography;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SettingsManagement.DpApi;
using Windows.Shared.Resources;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Stratus.WindowsClient.SettingsManagement
{
    public class SecureStorage : ISecureStorage, ISignableSecureCertificate
    {
        /// <summary>
        /// Changing these bytes would stop every stored credential password from decrypting,
        /// because DPAPI needs the same entropy that was used when it encrypted.
        /// </summary>
        public static byte[] CredentialsEntropy => Encoding.UTF8.GetBytes("66HMCaCyciXnu7ekAhGU");
        
        private const string UseLocalComputerCertificateStoreKey = "UseLocalComputerCertificateStore"; 
        
        private readonly ICertificateManager _certificateManager;
        private readonly Keychain _keychain;

        #region Dpapi
        
        /// <summary>
        /// Profiles and refresh tokens live in DPAPI-encrypted files at fixed program paths instead
        /// of the credential store.
        /// </summary>
        private readonly DpApiKeychain<ProfilesDataContract> _profileStorage = new DpApiKeychain<ProfilesDataContract>(ProgramPaths.GetLocalProfilePath());
        private readonly DpApiKeychain<RefreshTokensContract> _refreshTokenStorage = new DpApiKeychain<RefreshTokensContract>(ProgramPaths.GetRefreshTokensPath());
        #endregion

        public SecureStorage(ICertificateManager certificateManager, Keychain keychain)
        {
            _certificateManager = certificateManager;
            _keychain = keychain;
        }
        
        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            return FetchAuthenticationCertificates(UseLocalComputerCertificateStore);
        }

        public List<SecureCertificate> FetchAuthenticationCertificates(bool useLocalComputerCertificateStore)
        {
            var certificates = _certificateManager.FindAuthenticationCertificates(useLocalComputerCertificateStore);
            return certificates.Select(cert => new SecureCertificate(this)
            {
                Name = cert.GetNameInfo(X509NameType.SimpleName, false), 
                Id = cert.Thumbprint,
                Issuer = cert.Issuer,
                SubjectAlternativeName = CertificateManager.GetSubjectAlternativeName(cert),
                Purpose = CertificateManager.GetPurpose(cert),
                ValidFrom = cert.NotBefore, 
                ValidTo = cert.NotAfter, 
                Template = CertificateManager.GetTemplate(cert)
            }).ToList();
        }

        public string FetchOidcRefreshToken(string id)
        {
            return _refreshTokenStorage.Get(id); 
        }

        public void StoreOidcRefreshToken(string id, string data)
        {
            _refreshTokenStorage.Store(id, data);
        }

        public void RemoveOidcRefreshToken(string id)
        {
            _refreshTokenStorage.Remove(id);
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            // Keys are lower-cased on both store and fetch, so lookups ignore case.
            _keychain.StoreCustomValue(key.ToLower(), value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            return _keychain.GetCustomValue(key.ToLower());
        }

        /// <summary>
        /// A certificate that is not found, or has no RSACng key, is reported as not needing a PIN.
        /// </summary>
        public SmartCardProperties GetSmartCardProperties(SecureCertificate certificate)
        {
            var cng = GetCng(certificate);
            if (cng == null)
            {
                return new SmartCardProperties
                {
                    PinRequired = false,
                    HardwarePin = true
                };
            }
            return new SmartCardProperties
            {
                PinRequired = RequirePinCng(cng),
                HardwarePin = true
            };
        }

        public byte[] SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign, SecureString pin)
        {
            var cng = GetCng(certificate);
            if (cng == null)
            {
                return null;
            }

            // The PIN is passed to the key provider as UTF-16 bytes through the "SmartCardPin"
            // property before signing.
            var cngProperty = new CngProperty(CngInterop.KeyPropSmartCardPin, pin.ToByteArray(Encoding.Unicode), CngPropertyOptions.None);
            cng.Key.SetProperty(cngProperty);
            // Uses SHA-512 with PKCS#1 padding, the same as the non-CNG path below.
            return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// The certificate list is searched again on every call. The match is by thumbprint, which
        /// is held in SecureCertificate.Id.
        /// </summary>
        private RSACng GetCng(SecureCertificate certificate)
        {
            var certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
            var x509 = certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);

            if (x509?.PrivateKey is RSACng cng)
            {
                return cng;
            }
            return null;
        }

        public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
        {
            var certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
            var x509 = certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);

            // This is set before any return so the out parameter is always assigned.
            requiresPin = false;
            if (x509 == null) return null;

            if (x509.PrivateKey is not RSACng cng)
            {
                return CertificateManager.SignDataSHA512RSA(x509, dataToSign, out requiresPin);
            }

            // Sign using RSA SHA512 with Pkcs1 Padding. This uses SHA512 as Evsatix SDP will also verify this request.
            using (cng)
            {
                return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            }
        }

        private static bool RequirePinCng(RSACng cng)
        {
            //  https://docs.microsoft.com/en-us/windows/win32/seccng/key-storage-property-identifiers
            //  https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/ns-ncrypt-bcrypt_ui_policy
            var uiPolicyBytes = cng.Key.GetProperty(CngInterop.KeyPropUiPolicy, CngPropertyOptions.None).GetValue();
            // The byte array is pinned so the GC cannot move it while the structure is read from
            // its address.
            var pinnedArray = GCHandle.Alloc(uiPolicyBytes, GCHandleType.Pinned);
            var pinnedPointer = pinnedArray.AddrOfPinnedObject();
            var uiPolicy = Marshal.PtrToStructure<CngInterop.UiPolicy>(pinnedPointer);
            pinnedArray.Free();

            //  https://docs.microsoft.com/en-us/windows/win32/api/ncrypt/ns-ncrypt-bcrypt_ui_policy#members
            return uiPolicy.DwFlags != 0;
        }

        public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
        {
            var certificates = _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore);
            var x509 = certificates.Find(certificate2 => certificate2.Thumbprint == certificate.Id);
            return x509 == null ? null : CertificateManager.ExtractDer(x509);
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            var caCertBytes = Convert.FromBase64String(base64EncodedCaCertificate);
            _certificateManager.StoreCertificate(hostname, caCertBytes);
        }

        public string FetchCaCertificate(string hostname)
        {
            var caCertBytes = _certificateManager.GetCertificate(hostname);
            return caCertBytes == null ? null : Convert.ToBase64String(caCertBytes);
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            var caCertBytes = Convert.FromBase64String(base64EncodedCaCertificate);
            // The pending CA certificate is kept next to the current one, under a "Next-" prefixed
            // name.
            _certificateManager.StoreCertificate("Next-" + hostname, caCertBytes);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            var caCertBytes = _certificateManager.GetCertificate("Next-" + hostname);
            return caCertBytes == null ? null : Convert.ToBase64String(caCertBytes);
        }

        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            // The old CA certificate is removed before the pending one is read. The pending one is
            // then cleared and stored as the current one, and after that the onboarding keys are
            // renamed to the new prefix.
            RemoveCaCertificate(hostname);
            var nextCertificate = FetchNextCaCertificate(hostname);
            _certificateManager.RemoveCertificate("Next-" + hostname);
            
            StoreCaCertificate(hostname, nextCertificate);
            _keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            var pkcs12Bytes = Convert.FromBase64String(base64EncodedPkcs12);
            _certificateManager.StoreP12(distinguishedName, pkcs12Bytes);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            var p12Bytes = _certificateManager.GetP12(distinguishedName);
            return p12Bytes == null ? null : Convert.ToBase64String(p12Bytes);
        }

        public void RemoveCaCertificate(string hostname)
        {
            _certificateManager.RemoveCertificate(hostname);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            _certificateManager.RemoveCertificate(distinguishedName);
        }

        public List<string> FetchProfileIds()
        {
            return _profileStorage.GetIds();
        }

        public void StoreProfile(string id, string data)
        {
            _profileStorage.Store(id, data);
        }

        public string LoadProfile(string id)
        {
            return _profileStorage.Get(id);
        }

        public void RemoveProfile(string id)
        {
            _profileStorage.Remove(id);
        }

        public event Action OnReload
        {
            add {}
            remove{}
        }

        public void Wipe()
        {
            _certificateManager.Wipe();
            _keychain.Wipe();
        }

        public string StoreAuthenticationCertificate(byte[] p12Bytes, string password)
        {
            return _certificateManager.StoreAuthenticationP12(p12Bytes, password);
        }

        public bool UseLocalComputerCertificateStore
        {
            // A missing or unparseable value counts as false.
            get => bool.TryParse(_keychain.GetCustomValue(UseLocalComputerCertificateStoreKey), out var useLocal) && useLocal;
            set => _keychain.StoreCustomValue(UseLocalComputerCertificateStoreKey, value.ToString());
        }

        public virtual SecureString FetchCertificatePin(string thumbprint)
        {
            // Check legacy location
            var encryptedPin = Keychain.GetCertificatePin(string.Empty);
            if (!string.IsNullOrEmpty(encryptedPin))
            {
                Log.Info("Found legacy certificate PIN. Migrating it.");
                Keychain.StoreCertificatePin(thumbprint, encryptedPin); 
                Keychain.RemoveCertificatePin(string.Empty);
            }
            else
            {
                encryptedPin = Keychain.GetCertificatePin(thumbprint);
                if (string.IsNullOrEmpty(encryptedPin))
                {
                    return null;
                }
            }
            
            // PINs are encrypted with the thumbprint as entropy, so a PIN stored for one
            // certificate cannot be decrypted under another.
            return Decrypt(encryptedPin, GetPinEntropy(thumbprint)).ToSecureString();
        }

        public virtual void StoreCertificatePin(string thumbprint, SecureString pin)
        {
            var pinString = pin?.ToSystemString();
            // A null PIN is ignored, and nothing stored is changed.
            if(pinString == null)
            {
                return;
            }
            
            var encryptedPin = Encrypt(pinString, GetPinEntropy(thumbprint));
            Keychain.StoreCertificatePin(thumbprint, encryptedPin); 
        }

        private byte[] GetPinEntropy(string id)
        {
            return Encoding.UTF8.GetBytes(id);
        }

        public virtual void RemoveCertificatePin(string thumbprint)
        {
            Keychain.RemoveCertificatePin(thumbprint);
        }

        public virtual Credentials FetchLegacyCredentials()
        {
            return FetchCredentials(string.Empty);
        }

        public void RemoveLegacyCredentials()
        {
            RemoveCredentials(string.Empty);
        }

        public virtual bool HasCredentials(string profileId)
        {
            var credentials = FetchCredentials(profileId);
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        public virtual Credentials FetchCredentials(string profileId)
        {
            var credentials = Keychain.GetCredentials(profileId);
            var (username, password) = credentials;
            // An empty or missing password is returned as-is without decrypting, so an absent
            // entry yields empty credentials.
            if (string.IsNullOrEmpty(password))
            {
                return credentials;
            }
            var decryptedPassword = Decrypt(password, CredentialsEntropy);
            return new Credentials(username, decryptedPassword);
        }

        public virtual void StoreCredentials(Credentials credentials, string profileId)
        {
            var (username, password) = credentials;
            var encryptedPassword = Encrypt(password, CredentialsEntropy);
            Keychain.StoreCredentials(new Credentials(username, encryptedPassword), profileId);
        }

        public virtual void RemoveCredentials(string profileId)
        {
            Keychain.RemoveCredentials(profileId);
        }

        /// <summary>
        /// Uses DPAPI CurrentUser scope, so only the same Windows account can decrypt. Data is
        /// UTF-8 encoded and then Base64 encoded for storage as text.
        /// </summary>
        public static string Encrypt(string encryptString, byte[] entropy)
        {
            var clearBytes = Encoding.UTF8.GetBytes(encryptString);
            var encryptedBytes = ProtectedData.Protect(clearBytes, entropy, DataProtectionScope.CurrentUser);
            return  Convert.ToBase64String(encryptedBytes);
        }

        public static string Decrypt(string decryptString, byte[] entropy)
        {
            var encryptedBytes = Convert.FromBase64String(decryptString);
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
