using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// Derives from CryptographicException, so existing cryptographic catch blocks also catch it.
    /// </summary>
    public class CryptographicCachedPinException : CryptographicException
    {
        public CryptographicCachedPinException(string message) : base(message) { }
    }
}
