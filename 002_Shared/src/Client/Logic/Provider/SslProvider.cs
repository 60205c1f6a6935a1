using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

internal class SslProvider: ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        // The shim returns both keys as one comma-separated string; the second part is passed
        // first to RsaKeyPair, the first part second.
        var keys = SslWrapper.shim_rsa_keygen(4096).Split(',');
        return new RsaKeyPair(keys[1], keys[0]);
    }
    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
    {
        return SslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
    }
}
