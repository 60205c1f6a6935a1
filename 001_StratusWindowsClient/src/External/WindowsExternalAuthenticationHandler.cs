using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Communication.Rest.Server;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Resources;
using Stratus.WindowsClient.Utility;

namespace Stratus.WindowsClient.External
{
    /// <summary>
    /// Opens the browser for external sign-in and hosts the local callback server.
    /// </summary>
    public class WindowsExternalAuthenticationHandler : ExternalAuthenticationHandler
    {
        private readonly bool _isMultiUser;

        public WindowsExternalAuthenticationHandler(bool isMultiUser)
        {
            _isMultiUser = isMultiUser;
        }

        protected override HttpServer CreateHttpServer(ExternalProviderService service)
        {
            // In multi-user mode, port 0 lets the OS pick a free port, so two sessions cannot
            // collide. Otherwise the fixed port 29001 is used.
            int port = _isMultiUser ? 0 : 29001;
            return RestServerFactory.CreateWwwFormRestServer(port, service);
        }

        public override void OpenBrowserAndNavigate(string url, bool saml, bool remedy)
        {
            // Remedy flows, or a SAML-in-Edge setting of 0, use the default browser from the base
            // class.
            if (remedy || RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationSamlEdge) == 0)
            {
                base.OpenBrowserAndNavigate(url, saml, remedy);
                return;
            }

            try
            {
                // Falls back to the default x86 Edge install path when the registry gives no
                // location.
                var execPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryEdgeLocation) ??
                           Path.Combine(
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     @"Microsoft\Edge\Application\msedge.exe");

                var processStartInfo = new ProcessStartInfo() { FileName = execPath };
                processStartInfo.ArgumentList.Add(url);
                processStartInfo.ArgumentList.Add("--start-minimized");
                processStartInfo.PasteArgumentList();
                processStartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Shell execute resolves the executable and launches it as a separate process not
                // bound to the service's console.
                processStartInfo.UseShellExecute = true;
                Process.Start(processStartInfo);
            }
            catch (Win32Exception ex)
            {
                // A launch failure is reported as a user-facing message instead of a raw Win32
                // error.
                Log.Error("Something went wrong when launching URL '" + url + "' with message '" + ex.Message + "'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }
    }
}
