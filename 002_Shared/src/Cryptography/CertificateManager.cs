using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;

namespace Shared.Cryptography
{
    public class CertificateManager : ICertificateManager, IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        private readonly string _certificateStoreName;
        private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
        private const string ClientSmartCardOid = "1.3.6.1.4.1.311.20.2.2";
        private const string CertificateTemplateOid = "1.3.6.1.4.1.311.20.2";

        /// <summary>
        /// Mono's X509 stores keep no friendly names (the setter throws) and drop the private key of a certificate
        /// added to them, so there each alias of this manager's store is a file of its own (the certificate, or the
        /// PKCS#12 as given: Mono's own export of it may lose the key), protected for the current user.
        /// </summary>
        private static readonly bool UseAliasFiles = Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// Certificate pack used to contain all options for accessing certificate store for a specific application.
        /// </summary>
        /// <param name="certificateStoreName">Certificate store name to use. Set this per product to avoid using default store</param>
        public CertificateManager(string certificateStoreName)
        {
            _certificateStoreName = certificateStoreName;
        }
        
        public byte[] GetCertificate(string alias)
        {
            // Returns null when no unexpired certificate with this alias exists.
            return FetchCertificate(alias)?.RawData;
        }
        
        public byte[] GetP12(string alias)
        {
            if (UseAliasFiles)
            {
                return FetchAliasFile(alias);
            }

            var cert = FetchCertificate(alias);
            try
            {
                // Exported with an empty password, which is the same password StoreP12 uses to
                // import it.
                return cert?.Export(X509ContentType.Pkcs12, "");
            }
            catch (CryptographicException e)
            {
                Log.Error($"Failed to export '{alias}' p12 certificate from the store. Deleting it. Reason: {e.Message}");
                // A certificate that cannot be exported is removed from the store so that the
                // alias no longer resolves to it.
                DeleteCert(alias);
                return null;
            }
        }

        /// <summary>
        /// Looks for an authentication certificate in the Personal store.
        /// </summary>
        /// <param name="useLocalComputer">If true, use the LocalMachine store, otherwise use the
        /// CurrentUser store. Default: false.</param>
        /// <returns>All certificates that are deemed valid</returns>
        public List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false)
        {
            var store = useLocalComputer
                ? new X509Store(StoreName.My, StoreLocation.LocalMachine)
                : new X509Store(StoreName.My, StoreLocation.CurrentUser);

            // The store is not closed when filtering throws.
            store.Open(OpenFlags.ReadOnly);
            
            // A certificate is kept only with a private key, a UPN or DNS alternative name and the
            // client authentication EKU.
            var validCerts = store.Certificates.Cast<X509Certificate2>()
                .Where(cert => HasPrivateKey(cert)
                               && HasSubjectAlternativeName(cert)
                               && HasClientAuthenticationPurpose(cert))
                .ToList();
            
            store.Close();
            return validCerts;
        }

        private static bool HasPrivateKey(X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey;
        }

        public static bool HasSubjectAlternativeName(X509Certificate2 certificate)
        {
            return !string.IsNullOrEmpty(GetSubjectAlternativeName(certificate));
        }

        public static string GetSubjectAlternativeName(X509Certificate2 certificate)
        {
            
            // UPN takes priority over DNS name; an empty result means neither is present.
            var alternativeName = certificate.GetNameInfo(X509NameType.UpnName, false);

            if (!string.IsNullOrEmpty(alternativeName))
            {
                return alternativeName;
            }

            return certificate.GetNameInfo(X509NameType.DnsName, false);
        }

        public static SecureCertificatePurpose GetPurpose(X509Certificate2 certificate)
        {
            var enumerator = certificate.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var extension = enumerator.Current as X509EnhancedKeyUsageExtension;
                // Extensions that are not EKU become an empty collection, so the loop continues
                // over the rest.
                var enhancedKeyUsages = extension?.EnhancedKeyUsages ?? new OidCollection();
                if (enhancedKeyUsages.Cast<Oid>().Any(ek => ek.Value == ClientSmartCardOid))
                {
                    return SecureCertificatePurpose.SmartCardReader;
                }
            }
            return SecureCertificatePurpose.Certificate;
        }
        
        public static string GetTemplate(X509Certificate2 certificate)
        {
            var enumerator = certificate.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var extension = enumerator.Current;
                try
                {
                    // Failures while reading any single extension are swallowed and the next
                    // extension is checked.
                    if (extension.Oid.Value == CertificateTemplateOid)
                    {
                        return extension.Format(false);
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
        
        /// <summary>
        /// Checks if a certificate has the client authentication purpose
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public static bool HasClientAuthenticationPurpose(X509Certificate2 certificate)
        {
            var enumerator = certificate.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var extension = enumerator.Current;
                try
                {
                    var enhancedKeyUsages = (extension as X509EnhancedKeyUsageExtension)?.EnhancedKeyUsages ?? new OidCollection();
                    if (enhancedKeyUsages.Cast<Oid>().Any(ek => ek.Value == ClientAuthenticationOid))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return false;
        }
        
        public void StoreCertificate(string alias, byte[] certificate)
        {
            if (UseAliasFiles)
            {
                StoreAliasFile(alias, certificate);
                return;
            }

            StoreCertificate(alias, new X509Certificate2(certificate));
        }

        public void StoreP12(string alias, byte[] p12)
        {
            if (UseAliasFiles)
            {
                StoreAliasFile(alias, p12);
                return;
            }

            // PersistKeySet keeps the private key after this object is disposed, and Exportable
            // allows GetP12 to export it again.
            StoreCertificate(alias, new X509Certificate2(p12, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet));
        }

        public string StoreAuthenticationP12(byte[] p12, string password)
        {
            var certificate = new X509Certificate2(p12, password, X509KeyStorageFlags.PersistKeySet);
            // Stored in the Personal store, keyed by the PFX's own friendly name rather than a
            // caller-supplied alias.
            StoreCertificate(StoreName.My.ToString(), certificate.FriendlyName, certificate);
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        public void RemoveCertificate(string alias)
        {
            DeleteCert(alias);
        }

        public void Wipe()
        {
        }

        public void StoreCertificate(string alias, X509Certificate2 certificate)
        {
            StoreCertificate(_certificateStoreName, alias, certificate);
        }
        
        private static void StoreCertificate(string storeName, string alias, X509Certificate2 certificate)
        {
            var store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);

                // Replace the certificate with the same alias
                var certificateToReplace = string.IsNullOrEmpty(alias) ? null : FindCert(store.Certificates, alias, DateTime.UtcNow);
                if (certificateToReplace != null)
                {
                    // Equal hash codes are treated as the same certificate and nothing is written,
                    // unless only the new certificate carries a private key.
                    if (certificateToReplace.GetHashCode() == certificate.GetHashCode()
                        && (certificateToReplace.HasPrivateKey || !certificate.HasPrivateKey))
                    {
                        return;
                    }
                    store.Remove(certificateToReplace);
                }

                certificate.FriendlyName = alias;
                
                // Set friendly name according to certificates with same thumbprint
                var duplicateCert = store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(storeCert => storeCert.Thumbprint == certificate.Thumbprint);
                if (duplicateCert != null)
                {
                    certificate.FriendlyName = duplicateCert.FriendlyName + "|" + alias;
                }
                
                store.Add(certificate);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Error($"Failed to store '{alias}' p12 certificate in the store. Reason: {e.Message}");
            }
            finally
            {
                store.Close();
            }
        }

        private string AliasFile(string alias) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "certs", _certificateStoreName + ".aliases", Uri.EscapeDataString(alias));

        private void StoreAliasFile(string alias, byte[] bytes)
        {
            var path = AliasFile(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The stored bytes, or null when there are none or their certificate has expired.
        /// </summary>
        private byte[] FetchAliasFile(string alias)
        {
            var path = AliasFile(alias);
            var bytes = File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser) : null;
            return bytes != null && new X509Certificate2(bytes, "").NotAfter > DateTime.UtcNow ? bytes : null;
        }

        private X509Certificate2 FetchCertificate(string alias)
        {
            if (UseAliasFiles)
            {
                var bytes = FetchAliasFile(alias);
                return bytes == null ? null : new X509Certificate2(bytes, "", X509KeyStorageFlags.Exportable);
            }

            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificate = FindCert(store.Certificates, alias, DateTime.UtcNow);
            store.Close();
            return certificate;
        }

        /// <summary>
        /// Aliases are matched exactly against each "|"-separated part of the friendly name; the
        /// first unexpired match wins.
        /// </summary>
        private static X509Certificate2 FindCert(X509Certificate2Collection certificateCollection, 
            string alias, DateTime validTime)
        {
            return certificateCollection.Cast<X509Certificate2>()
                .Where(certificate => certificate.NotAfter > validTime)
                .FirstOrDefault(certificate => certificate.FriendlyName.Split("|").Contains(alias));
        }

        private void DeleteCert(string alias)
        {
            if (UseAliasFiles)
            {
                File.Delete(AliasFile(alias));
                return;
            }

            var store = new X509Store(_certificateStoreName, StoreLocation.CurrentUser);
            // MaxAllowed is used so the store opens with write access when it is granted, which
            // Remove needs.
            store.Open(OpenFlags.MaxAllowed);
            var certificate = FindCert(store.Certificates, alias, DateTime.UtcNow);
            if (certificate != null)
            {
                try
                {
                    store.Remove(certificate);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to delete certificate '{alias}' from the store. Reason: {e.Message}");
                }
            }
            store.Close();
        }

        public static byte[] ExtractDer(X509Certificate2 certificate)
        {
            return certificate.Export(X509ContentType.Cert);
        }

        private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");

        private static readonly HashSet<string> CryptographicProvidersWithSHA512Support = new HashSet<string>() {
            "Microsoft Enhanced RSA and AES Cryptographic Provider",
            "Microsoft Base Smart Card Crypto Provider",
        };

        /// <summary>
        /// Only RSA keys are supported; other key types return null. requiresPin is always false
        /// here.
        /// </summary>
        public static byte[] UnixSignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            using RSA privateKey = certificate.GetRSAPrivateKey();
            requiresPin = false;
            // we don't support EC keys with SCs
            if (privateKey == null)
            {
                return null;
            }

            return privateKey.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Certificate must be from store if only new certificate then key must be in CSP
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="data"></param>
        /// <param name="requiresPin"></param>
        /// <returns></returns>
        public static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            using RSACryptoServiceProvider rsa = certificate.PrivateKey as RSACryptoServiceProvider;
            // support both actual RSA keys, and RSA-CRT keys (card readers). Other key types are not
            // supported at this time. Note that SignData might still fail for other reasons, e.g.,
            // the private RSA key is not accessible (system state, perms).
            //
            // If the container is copied from HKLM to the user profile, then the user will not have
            // read permissions on the CSP key container, because it copies the ACLs from the HKLM
            // key (restricted to admins). In this case, the user must provide their card PIN in
            // order to use the key.
            if (rsa == null)
            {
                requiresPin = false;
                return null;
            }
            
            // Keys that are inaccessible or protected by the CSP may prompt for a PIN when
            // signing.
            requiresPin = !rsa.CspKeyContainerInfo.Accessible || rsa.CspKeyContainerInfo.Protected;

            if (CryptographicProvidersWithSHA512Support.Contains(rsa.CspKeyContainerInfo.ProviderName))
            {
                // These providers can sign with SHA-512 directly on the existing key handle.
                return rsa.SignData(data, SHA512OID);
            }

            if (string.IsNullOrEmpty(rsa.CspKeyContainerInfo.KeyContainerName))
            {
                // [MACHINE ISSUE]
                //
                // If on this path, then the key container name isn't defined, so we are unable to
                // open the container and let the CSP find it, so the key parameters are
                // copied into a new instance instead.
                //
                // If smartcards generate an RSA-CRT private key, then the .NET implementation
                // of RSACryptoServiceProvider cannot access the private key, and
                // SignData will most likely fail.
                using RSACryptoServiceProvider newRsa = new RSACryptoServiceProvider();
                try
                {
                    // [LOSSY] Copying the key doesn't give us the right container name, so
                    // calls to SignData to the copied key potentially uses a different
                    // keypair than the original RSA instance.
                    RSAParameters parameters = ((RSACryptoServiceProvider)certificate.PrivateKey).ExportParameters(true);
                    newRsa.ImportParameters(parameters);
                    return newRsa.SignData(data, SHA512OID);
                }
                catch (CryptographicException e)
                {
                    Log.Error($"Failed sign data with given certificate. Reason: {e.Message}");
                    requiresPin = false;
                    return null;
                }
            }
            else
            {
                // [MACHINE ISSUE]
                //
                // If on this path, then the key container is defined.
                //
                // CryptoService does not persist the CSP key container unless the RSA instance
                // has PersistKeyInCsp set to true.
                //
                // This may show a PIN prompt if ActivClient is installed.

                CspParameters cspParams = new CspParameters
                {
                    KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName,
                    KeyNumber = rsa.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange ? (int)KeyNumber.Exchange : (int)KeyNumber.Signature
                };
                    
                // The clone must use the same key store as the original, or the container name
                // will not resolve.
                if (rsa.CspKeyContainerInfo.MachineKeyStore)
                {
                    // machine key
                    cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
                }

                using RSACryptoServiceProvider cloneRsa = new RSACryptoServiceProvider(cspParams)
                {
                    PersistKeyInCsp = true
                };
                
                return cloneRsa.SignData(data, SHA512OID);
            }
        }

        public static X509Certificate2 ReadCert(string path, string password)
        {
            try
            {
                // Exportable lets the key be exported again later, for example by GetP12 after it
                // is stored.
                return new X509Certificate2(path, password, X509KeyStorageFlags.Exportable);
            }
            catch (Exception e)
            {
                // Every failure is logged and turns into null, so callers only have to check for
                // null.
                if (e is CryptographicException) Log.Error($"Invalid certificate file '{path}' and message '{e.Message}'");
                else if (e is System.IO.FileNotFoundException) Log.Error($"Couldn't find certificate file '{path}'");
                else Log.Error($"Couldn't parse certificate file '{path}' unknown error '{e.Message}'");
            }
            return null;
        }
    }
}
