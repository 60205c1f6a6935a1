namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Stores certificates by alias.
    /// </summary>
    public interface IStoreCertificate
    {
        void StoreCertificate(string alias, byte[] certificate);
        void StoreP12(string alias, byte[] p12);
        /// <summary>
        /// The P12 is opened with `password`; the return value is a string.
        /// </summary>
        string StoreAuthenticationP12(byte[] p12, string password);
    }
}
