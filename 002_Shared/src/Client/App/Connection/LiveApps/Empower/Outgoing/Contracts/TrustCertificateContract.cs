using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Carries a certificate and whether it should be trusted.
    /// </summary>
    [DataContract]
    public class TrustCertificateContract
    {
        [DataMember(Name = "certificateFingerprint")]
        public string CertificateFingerprint;

        [DataMember(Name = "certificateName")]
        public string CertificateName;

        [DataMember(Name = "trustCertificate")]
        public bool TrustCertificate;
    }
}
