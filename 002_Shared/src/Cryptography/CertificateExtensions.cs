using System;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Shared.Cryptography
{
    
    public static class CertificateExtensions
    {
        /// <summary>
        /// Consider use <see cref="CertificateManager.ReadCert"/> instead.
        /// </summary>
        public static X509Certificate2 GetAppCertificate(this string path)
        {
            try
            {
                // Parse failures are logged and turn into null; exceptions other than
                // CryptographicException still propagate.
                return new X509Certificate2(path);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Error($"Could not parse the certificate of installer. {e.Message}");
            }

            return null;
        }
        
        public static string GetSha2Thumbprint(this X509Certificate2 cert)
        {
            // General docs
            // https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certgetcertificatecontextproperty

            // Used to calc thumbprint
            // https://docs.microsoft.com/en-us/windows/win32/seccrypto/retrieving-the-sha-256-hash-of-a-certificate

            byte[] hashValue;
            using (var sha256Hasher = new System.Security.Cryptography.SHA256Managed())
            {
                // The hash covers the DER encoding of the whole certificate.
                hashValue = sha256Hasher.ComputeHash(cert.RawData);
            }
            
            // Gives uppercase hex pairs joined by dashes, for example "AB-01-..."; 32 bytes give
            // 95 characters.
            return BitConverter.ToString(hashValue);
        }

        public static string GetSha2ThumbprintLower(this string base64EncodedDer)
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(base64EncodedDer));
            var thumbprint = certificate.GetSha2Thumbprint();
            // Removes the dashes and lowercases, so 32 bytes give 64 lowercase hex characters.
            return thumbprint.Replace("-", "").ToLower();
        }
        
        /// <summary>
        /// Gets the common name (CN) from the certificate
        /// </summary>
        /// <param name="cert"></param>
        /// <returns>Common name</returns>
        public static string GetSimpleName(this X509Certificate2 cert)
        {
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
    }
}
