using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Gets CA certificates as strings.
    /// </summary>
    public interface ICaCertificateFetcher
    {
        /// <summary>
        /// Gets the current CA certificate from the controller at the given URL.
        /// </summary>
        string GetCaCertificate(ControllerUrl controllerUrl);
        /// <summary>
        /// Gets the next CA certificate; the claims token identifies the caller.
        /// </summary>
        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
