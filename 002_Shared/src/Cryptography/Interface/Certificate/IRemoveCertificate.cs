namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Removes a certificate by alias.
    /// </summary>
    public interface IRemoveCertificate
    {
        void RemoveCertificate(string alias);
    }
}
