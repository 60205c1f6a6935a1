using System;

namespace Shared.Cryptography
{
    public static class Crypto
    {
        /// <summary>
        /// Refuses: strings the installer hid from a reader are not decoded by this build. Callers
        /// catch this and keep the plain value.
        /// </summary>
        public static string DecryptNoSalt(string base64, string secret)
        {
            throw new NotSupportedException("Decrypting installer strings is not supported.");
        }
    }
}
