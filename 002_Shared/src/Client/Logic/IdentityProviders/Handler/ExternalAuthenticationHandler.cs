using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Opens the browser for SAML and OIDC sign-in and hosts the local server the browser comes
    /// back to. One sign-in waits at a time: the handler that listened last gets the result.
    /// </summary>
    public class ExternalAuthenticationHandler
    {
        private readonly object _lock = new object();
        private readonly ExternalProviderService _service = new ExternalProviderService();
        private HttpServer _server;
        private object _listener;

        /// <summary>
        /// Starts the callback server if it is not running and returns its port.
        /// </summary>
        /// <exception cref="ErrorMessageException">The server cannot listen.</exception>
        public int Listen(object listener, SamlTokenReceived onSamlToken, AuthCodeReceived onAuthCode)
        {
            lock (_lock)
            {
                _listener = listener;
                _service.SetReceivers(onSamlToken, onAuthCode);
                if (_server == null)
                {
                    var server = CreateHttpServer(_service);
                    try
                    {
                        server.Start();
                    }
                    catch (SocketException e)
                    {
                        Log.Error($"Cannot start the sign-in callback server: {e.Message}");
                        throw new ErrorMessageException(DisplayMessages.InternalError);
                    }

                    _server = server;
                }

                return _server.Port;
            }
        }

        /// <summary>
        /// Stops the callback server unless another handler listened since.
        /// </summary>
        public void StopListening(object listener)
        {
            lock (_lock)
            {
                if (_listener != listener)
                {
                    return;
                }

                _listener = null;
                _service.SetReceivers(null, null);
                _server?.Stop();
                _server = null;
            }
        }

        protected virtual HttpServer CreateHttpServer(ExternalProviderService service)
        {
            return RestServerFactory.CreateWwwFormRestServer(0, service);
        }

        /// <summary>
        /// Opens the url in the default browser.
        /// </summary>
        public virtual void OpenBrowserAndNavigate(string url, bool saml, bool remedy)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                Log.Error("Something went wrong when launching URL '" + url + "' with message '" + e.Message + "'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// Adds one query parameter to a url that may already have a query.
        /// </summary>
        internal static string AddQuery(string url, string name, string value)
        {
            return url + (url.Contains("?") ? "&" : "?") + name + "=" + Uri.EscapeDataString(value);
        }
    }
}
