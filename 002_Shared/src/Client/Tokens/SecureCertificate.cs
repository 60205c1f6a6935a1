using System;
using System.Runtime.Serialization;
using System.Security;
using System.Text;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Only name, id and requiresPin are serialized; the other properties are lost in a
    /// DataContract round trip.
    /// </summary>
    [DataContract]
    public class SecureCertificate
    {
        private readonly ISignableSecureCertificate _signableSecureCertificate;
        private bool _requiresPin;
        
        [DataMember(Name = "name")]
        public string Name { get; set; }
        
        [DataMember(Name = "id")]
        public string Id { get; set; }
        
        public string Issuer { get; set; }
        public string SubjectAlternativeName { get; set; }
        public SecureCertificatePurpose Purpose { get; set; }
        public bool HardwarePin { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public string Template { get; set; }
        public bool HasPriority { get; set; }
        
        [DataMember(Name = "requiresPin")]
        public bool RequiresPin
        {
            get => _requiresPin;
            set => _requiresPin = value;
        }

        /// <summary>
        /// With no signer, GetSmartCardProperties, SignData and FetchDer throw
        /// NullReferenceException; the PIN methods do nothing instead.
        /// </summary>
        public SecureCertificate()
        {
        }

        public SecureCertificate(ISignableSecureCertificate signableSecureCertificate)
        {
            _signableSecureCertificate = signableSecureCertificate;
        }

        public SmartCardProperties GetSmartCardProperties()
        {
            return _signableSecureCertificate.GetSmartCardProperties(this);
        }

        /// <summary>
        /// Without a PIN the signer reports through _requiresPin whether a PIN is needed, which
        /// updates RequiresPin; with a PIN the flag is left unchanged.
        /// </summary>
        public byte[] SignData(byte[] data, SecureString pin = null)
        {
            return pin == null ? _signableSecureCertificate.SignSecureCertificateData(this, data, out _requiresPin) :
               _signableSecureCertificate.SignSecureCertificateDataUsingPin(this, data, pin);
        }

        public byte[] FetchDer()
        {
            return _signableSecureCertificate.FetchSecureCertificateDer(this);
        }

        /// <summary>
        /// Round-trip "o" format keeps full precision and the UTC marker, for example
        /// "2000-01-01T00:00:00.0000000Z".
        /// </summary>
        public static byte[] GetUtcTime()
        {
            return Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Id is shown as the thumbprint, matching the PIN lookups keyed by Id.
        /// </summary>
        public override string ToString() => $"Name: {Name}, Thumbprint: {Id}";

        public SecureString FetchCertificatePin()
        {
            return _signableSecureCertificate?.FetchCertificatePin(Id);
        }

        public void StoreCertificatePin(SecureString pin)
        {
            _signableSecureCertificate?.StoreCertificatePin(Id, pin);
        }

        public void RemoveCertificatePin()
        {
            _signableSecureCertificate?.RemoveCertificatePin(Id);
        }
    }
}
