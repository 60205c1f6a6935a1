using System;
using Shared.Client.Types.RsaKey;
using Shared.Openssl;

namespace Shared.Client.Logic.Provider
{

    internal class OpenSslProvider : ISslProvider
    {
        public RsaKeyPair GenerateKeyPair()
        {
            // Generates a 4096-bit key pair. The result is split on commas, with the private key
            // in the first field and the public key in the second.
            var keys = OpenSslWrapper.shim_rsa_keygen(4096).Split(',', StringSplitOptions.None);
            return new RsaKeyPair(keys[1], keys[0]);
        }

        /// <summary>
        /// Packs the signed client certificate with the matching private key into PKCS#12.
        /// </summary>
        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            return OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }
    }
}
