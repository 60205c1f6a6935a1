using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// Reads certificates by alias.
    /// </summary>
    public interface IReadCertificate
    {
        byte[] GetCertificate(string alias);
        /// <summary>
        /// Returns the P12 bundle stored under the alias.
        /// </summary>
        byte[] GetP12(string alias);
        /// <summary>
        /// Searches the local-machine store when `useLocalComputer` is true; otherwise the user
        /// store is searched.
        /// </summary>
        List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
    }
}
