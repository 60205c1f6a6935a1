using Shared.Base.Stream;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Ssl.Server;

namespace Shared.Client.Service
{
    /// <summary>
    /// Serves the UI on a TCP port of the loopback interface instead of a named pipe, one text line
    /// per message as on the pipe.
    /// </summary>
    public class LocalServiceListenerFactory : IServiceListenerFactory
    {
        private readonly int _port;
        private readonly bool _quitOnConnectionLost;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

        public LocalServiceListenerFactory(int port, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
        {
            _port = port;
            _quitOnConnectionLost = quitOnConnectionLost;
            _empowerLiveAppFactory = empowerLiveAppFactory;
        }

        public IServiceListener CreateServiceListener()
        {
            return new LocalServiceListener(_port, new LiveAppHandler(_empowerLiveAppFactory, _quitOnConnectionLost));
        }

        private class LocalServiceListener : IServiceListener
        {
            private readonly TcpSocketListener _socketListener;
            private readonly LiveAppHandler _liveAppHandler;

            public LocalServiceListener(int port, LiveAppHandler liveAppHandler)
            {
                _liveAppHandler = liveAppHandler;
                // The socket listener keeps accepting; losing the main UI is handled by the live app
                // handler.
                _socketListener = new TcpSocketListener(port, "LocalServiceListener", false);
                _socketListener.OnConnectionOpen += communication =>
                    _liveAppHandler.CreateLiveApp(new TextLineStreamToMessageCommunication(communication));
            }

            public void Start() => _socketListener.Start();

            public void Dispose() => Dispose(false);

            public void Dispose(bool killConnections)
            {
                _socketListener.Dispose();
                _liveAppHandler.Dispose(killConnections);
            }
        }
    }
}
