using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server
{
    public class TcpSocketListener: SocketListener
    {
        private readonly int _port;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost)
        {
            _port = port;
        }

        protected override Socket CreateListenerSocket()
        {
            // ReuseAddress lets a restarted listener rebind the port while old connections are
            // still in TIME_WAIT.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound to loopback only, so just local processes can connect.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
            return socket;

        }
    }
}
