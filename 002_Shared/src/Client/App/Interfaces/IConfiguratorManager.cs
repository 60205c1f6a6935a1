using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        Uri ControllerUrl { get; set; }

        string PreferredAuthenticationCertificateName { get; set; }
        
        void ReloadConfiguration();
        

        void RemoveProfiles();

        void RemoveControllerUrl();

        void RemoveCredentials();

        void RemoveCaCert(string hostname);

        void RemoveAuthenticationCertificateName();

        void StoreCredentials(Credentials credentials);

        string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

        Credentials GetCredentials();

        SecureCertificate GetAuthenticationCert();

        /// <summary>
        /// Write-only with an empty default, so setting it does nothing unless overridden.
        /// </summary>
        bool UseLocalComputerCertificateStore { set { } }

        /// <summary>
        /// Default is an empty list, never null.
        /// </summary>
        List<SecureCertificate> GetLocalComputerCertificates() => new List<SecureCertificate>();
    }
}
