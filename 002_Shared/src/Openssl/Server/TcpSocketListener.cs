using System.Net;
using System.Net.Sockets;

namespace Shared.Openssl.Server
{
    /// <summary>
    /// Listens only on IPv4 loopback, so only local processes can connect.
    /// </summary>
    public class TcpSocketListener : SocketListener
    {
        private readonly int _port;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) 
            : base(name, quitOnConnectionLost)
        {
            _port = port;
        }

        protected override Socket CreateListenerSocket()
        {
            var localListenerSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // ReuseAddress lets a restarted listener bind the port again while old connections
            // linger.
            localListenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            localListenerSocket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
            return localListenerSocket;
        }
    }
}
