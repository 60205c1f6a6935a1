using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Secure storage interface, this sandboxes the access to various platforms like
    /// <list type="number">
    ///   <item>
    ///     <description>Linux - GNOME Keyring</description>
    ///   </item>
    /// </list>
    /// </summary>
    public interface ISecureStorage
    {
        /// <summary>
        /// Default checks through FetchCredentials, so an implementation only needs to provide
        /// that.
        /// </summary>
        bool HasCredentials(string profileId) {
            var credentials = FetchCredentials(profileId);
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        bool HasLegacyCredentials() {
            var credentials = FetchLegacyCredentials();
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        /// <summary>
        /// By default there are no legacy credentials, so HasLegacyCredentials is false.
        /// </summary>
        Credentials FetchLegacyCredentials() {
            return null;
        }

        void RemoveLegacyCredentials() { }

        void StoreCredentials(Credentials credentials, string profileId);

        Credentials FetchCredentials(string profileId);

        void RemoveCredentials(string profileId);

        string FetchOidcRefreshToken(string id);

        void StoreOidcRefreshToken(string id, string data);

        void RemoveOidcRefreshToken(string id);

        void StoreOnBoardingCookie(string key, string value);

        string FetchOnBoardingCookie(string key);

        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

        string FetchCaCertificate(string hostname);

        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);

        string FetchNextCaCertificate(string hostname);

        /// <summary>
        /// Moves the stored next CA certificate from one onboarding prefix to the other.
        /// </summary>
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);

        string FetchClientCertificate(string distinguishedName);

        void RemoveClientCertificate(string distinguishedName);

        /// <summary>
        /// Defaults to false; only platforms that ask for a certificate PIN override it.
        /// </summary>
        bool HasCertificatePinDialogue => false;

        /// <summary>
        /// Certificates the user can sign in with. By default there are none.
        /// </summary>
        List<SecureCertificate> FetchAuthenticationCertificates() => new List<SecureCertificate>();

        List<string> FetchProfileIds();

        void StoreProfile(string id, string data);

        string LoadProfile(string id);

        void RemoveProfile(string id);

        event Action OnReload;

        /// <summary>
        /// Default does nothing; only platforms that import a stored blob override it.
        /// </summary>
        void SaveFromBlob(string blob) { }

        void Wipe();
    }
}
