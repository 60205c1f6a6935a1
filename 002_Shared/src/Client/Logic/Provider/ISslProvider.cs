using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Creates key pairs and assembles client certificates.
    /// </summary>
    public interface ISslProvider
    {
        RsaKeyPair GenerateKeyPair();
        /// <summary>
        /// Joins the key pair with the signed client certificate into one certificate string.
        /// </summary>
        string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
    }
}
