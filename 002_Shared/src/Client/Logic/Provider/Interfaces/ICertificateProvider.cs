using Shared.Client.Tokens;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised when the CA certificate changes.
    /// </summary>
    public delegate void CaCertificateInfoUpdated();

    /// <summary>
    /// Raised when the VPN certificate changes.
    /// </summary>
    public delegate void VpnCertificateInfoUpdated();

    /// <summary>
    /// Forces a specific certificate to update; NoUpdate means nothing is forced.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        NextCaCert,
        VpnCert
    }

    /// <summary>
    /// Holds the CA and VPN certificates and fetches them when needed.
    /// </summary>
    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        event CaCertificateInfoUpdated OnCaCertificateUpdated;

        string CaCertificate { get; set; }
        string VpnCertificate { get; }
        /// <summary>
        /// Set this to force the next certificate update.
        /// </summary>
        CertificationForceUpdate CertificationForceUpdate { get; set; }

        SpaConfig GetSpa(EntitlementToken entitlementToken);

        /// <summary>
        /// Clears the certificates tied to the login.
        /// </summary>
        void CleanLoginTokens();
        /// <summary>
        /// Gets the CA certificate through the fetcher; the secure storage is used alongside it.
        /// </summary>
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);
        /// <summary>
        /// Returns true when a VPN certificate was obtained; it is stored in `storage` under
        /// `storageName`.
        /// </summary>
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);
        /// <summary>
        /// Removes the client certificate for this controller.
        /// </summary>
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
