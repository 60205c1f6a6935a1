using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless
{
    /// <summary>
    /// Hands each JSON-RPC connection its own HeadlessJsonRpcService, while the parser and UI
    /// handler passed in here are shared by every connection.
    /// </summary>
    public class HeadlessConnectionFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public object CreateService()
        {
            return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
        }
    }
}
