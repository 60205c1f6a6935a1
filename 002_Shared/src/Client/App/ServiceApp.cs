using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    /// <inheritdoc />
    public class ServiceApp : ApplicationContext, ISystemService, IDisposable
    {
        private readonly ServiceUiHandler _serviceUiHandler;
        private readonly ServiceListener _serviceListener;

        /// <inheritdoc />
        public ServiceApp(StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler,
            IServiceServerCommunicationFactory communicationServerFactory,
            IConfiguratorManager configurationManager,
            IPlatformTools platformTools,
            Logic.Factory.LogicFactory logicFactory,
            string workingDirectory = null) : base(logicFactory, waitForReady: false)
        {
            // Created before the listener, which needs it to build its headless connections.
            _serviceUiHandler = new ServiceUiHandler(statusProvider, sessionDetailsHandler, configurationManager, platformTools);

            // Needs statusProvider.AppSettings to be set, or this throws.
            var configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);

            _serviceListener = new ServiceListener(
                communicationServerFactory, 
                new HeadlessConnectionFactory(configureParser, _serviceUiHandler), 
                workingDirectory
            );
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            // The UI handler goes first, then the logic is stopped and awaited before the listener
            // is closed, so no new request reaches a stopped logic.
            _serviceUiHandler.Dispose();
            ShutdownBusinessLogic();
            WaitForBusinessLogicThread();
            _serviceListener.Dispose();
            base.Dispose();
        }

        public void StartService(bool blocking = false)
        {
            // The listener starts before the logic so requests can be accepted while the logic
            // starts up.
            _serviceListener.Start();
            StartBusinessLogic();

            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }
    }
}
