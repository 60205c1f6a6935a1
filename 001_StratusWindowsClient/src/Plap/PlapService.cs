using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// The SSO service: runs the business logic and serves the logon screen's JSON-RPC
    /// (PlapJsonRpcService, one per connection) on the service pipe.
    /// </summary>
    public class PlapService : ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;

        public PlapService(StatusProvider statusProvider,
            IConfiguratorManager configurationManager,
            IServiceServerCommunicationFactory communicationServerFactory,
            LogicFactory logicFactory,
            UserLoginContextHandler userLoginContextHandler) : base(logicFactory, waitForReady: false)
        {
            _serviceListener = new ServiceListener(communicationServerFactory,
                new PlapJsonRpcServiceFactory(statusProvider, configurationManager, userLoginContextHandler));
        }

        public void StartService(bool blocking = false)
        {
            // The listener starts first so the logon screen can connect while the logic starts.
            _serviceListener.Start();
            StartBusinessLogic();

            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }

        public override void Dispose()
        {
            ShutdownBusinessLogic();
            WaitForBusinessLogicThread();
            _serviceListener.Dispose();
            base.Dispose();
        }
    }
}
