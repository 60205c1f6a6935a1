using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap.Factory
{
    /// <summary>
    /// The login handler and parser are created once and shared by every service that CreateService
    /// returns.
    /// </summary>
    public class PlapJsonRpcServiceFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly IPlapSessionConsumer _plapSessionConsumer;
        private readonly PlapLoginHandler     _plapLoginHandler;
        private readonly ConfigureParser _configureParser;

        public PlapJsonRpcServiceFactory(
            StatusProvider statusProvider,
            IConfiguratorManager configurationManager,
            IPlapSessionConsumer plapSessionConsumer)
        {
            _plapSessionConsumer = plapSessionConsumer;
            // Setup is read once, when the factory is built.
            _configureParser    = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
            _plapLoginHandler   = new PlapLoginHandler(statusProvider, configurationManager);
        }

        public object CreateService()
        {
            return new PlapJsonRpcService(_plapLoginHandler, _configureParser, _plapSessionConsumer);
        }
    }
}
