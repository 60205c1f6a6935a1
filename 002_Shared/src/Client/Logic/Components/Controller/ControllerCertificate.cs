using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerCertificate
    {
        /// <summary>
        /// One VPN client certificate per user and controller host (the CA is stored per host
        /// too), for example "CN=ann@controller.example.com".
        /// </summary>
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            return $"{distinguishedName}@{controllerUrl.Url.Host}";
        }
    }
}
