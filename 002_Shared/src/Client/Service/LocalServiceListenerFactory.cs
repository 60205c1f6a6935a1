using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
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
            // The socket listener keeps accepting; losing the main UI is handled by the live app
            // handler.
            return new LocalServiceListener(new TcpSocketListener(_port, "LocalServiceListener", false),
                new LiveAppHandler(_empowerLiveAppFactory, _quitOnConnectionLost));
        }
    }

    /// <summary>
    /// Hands each connection a local server accepts to the live app handler, one text line per
    /// message.
    /// </summary>
    public class LocalServiceListener : IServiceListener
    {
        private readonly ICommunicationServer _server;
        private readonly LiveAppHandler _liveAppHandler;

        public LocalServiceListener(ICommunicationServer server, LiveAppHandler liveAppHandler)
        {
            _server = server;
            _liveAppHandler = liveAppHandler;
            _server.OnConnectionOpen += communication =>
                _liveAppHandler.CreateLiveApp(new TextLineStreamToMessageCommunication(communication));
        }

        public void Start() => _server.Start();

        /// <summary>
        /// Stops accepting; the connections that are open stay.
        /// </summary>
        public void Dispose() => Dispose(false);

        public void Dispose(bool killConnections)
        {
            _server.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }
    }
}
