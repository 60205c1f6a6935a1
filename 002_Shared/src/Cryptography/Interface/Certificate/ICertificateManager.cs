namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Combines reading, storing and removing certificates, and adds a full wipe.
    /// </summary>
    public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        void Wipe();
    }
}
