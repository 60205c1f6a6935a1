using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Headless
{
    internal class HeadlessJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }

        /// <summary>
        /// Logout goes through the UI handler, so it returns without doing anything when no gateway
        /// is connected or a disconnect is already in progress.
        /// </summary>
        protected override void Logout()
        {
            _serviceUiHandler.RequestLogout();
        }

        /// <summary>
        /// A null request is treated like one with ShowEntitlements false, and only status and
        /// errors are returned.
        /// </summary>
        protected override StatusResponseContract GetStatusImpl(StatusContract statusContract)
        {
            Log.Debug("Received status request");

            var result = new StatusResponseContract
            {
                Status = _serviceUiHandler.GetConnectionStatus(),
                Errors = _serviceUiHandler.GetLastErrors()
            };

            if (statusContract != null && statusContract.ShowEntitlements)
            {
                // When not connected, the errors list is replaced rather than extended, so earlier
                // errors are dropped and Entitlements stays null.
                if (!_serviceUiHandler.IsConnected())
                {
                    result.Errors =
                        new List<string> { "Service must be connected to retrieve entitlements" };
                    return result;
                }

                result.Entitlements = _serviceUiHandler.GetEntitlements();
            }

            return result;
        }
    }
}
