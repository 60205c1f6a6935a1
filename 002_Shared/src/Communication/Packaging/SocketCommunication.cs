using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Communication.Packaging
{
    /// <summary>
    /// Plain TCP counterpart of OpenSslSocket; any send or receive failure disposes the socket and
    /// throws IOException.
    /// </summary>
    public class SocketCommunication : ICommunication
    {
        private readonly string _debugName;
        private readonly Uri _url;
        private Socket _socket;
        /// <summary>
        /// Milliseconds here, unlike the seconds used by OpenSslSocket.
        /// </summary>
        private readonly int _timeout;
        private const int BufferSize = 16384;

        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }

        public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
        {
            // Seconds become milliseconds; null gives 10 seconds (10_000 ms). Only the other
            // constructors set this, so this one alone leaves it 0.
            _timeout = timeout * 1000 ?? 10_000;
        }

        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;
            _timeout = timeout * 1000 ?? 10_000;

            // IPv4 only; an IPv6-only host cannot be reached through this constructor.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = _timeout
            };
            _debugName = debugName;
        }

        public void Connect(string ipAddress = null)
        {
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        public void Connect(EndPoint endPoint)
        {
            if (_socket == null)
            {
                throw new IOException("No socket?");
            }

            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }

            IAsyncResult result;
            if (endPoint is DnsEndPoint dnsEndPoint)
            {
                result = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
            }
            else
            {
                result = _socket.BeginConnect(endPoint, null, null);
            }

            // Waits up to _timeout ms; on timeout the socket is closed to cancel the pending connect
            // and EndConnect is skipped.
            bool success = result.AsyncWaitHandle.WaitOne(_timeout);
            
            try
            {
                // Connect errors are only logged; a refused connect that completes in time passes,
                // and later calls fail on CheckConnected.
                if (success)
                {
                    _socket.EndConnect(result);
                }
                else
                {
                    _socket.Close();
                }
            }
            catch (SocketException e)
            {
                Log.Debug($"Connect [{_debugName}] Exception: {e.Message}");
            }

            if (!success)
            {
                Log.Debug($"Connect [{_debugName}]: Connection failed.");
                throw new IOException("Connection failed.");
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                try
                {
                    // Shutdown throws on an unconnected socket; errors are swallowed so Dispose
                    // always ends with _socket null.
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();
                }
                catch
                {
                }

                _socket = null;
            }
        }

        private void CheckConnected()
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }
        }

        /// <summary>
        /// Disposes before returning, so callers throw the result and the instance cannot be
        /// reused.
        /// </summary>
        private IOException ConnectionLost(string message)
        {
            Dispose();
            Log.Debug($"Send [{_debugName}]: Connection died. {message}");
            return new IOException("Connection lost.");
        }

        public async Task SendAsync(byte[] data)
        {
            CheckConnected();

            try
            {
                var octetsWritten = await _socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None);

                if (octetsWritten != data.Length)
                {
                    throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                }
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
        
        public void Send(byte[] data)
        {
            CheckConnected();

            try
            {
                var octetsWritten = _socket.Send(data);

                if (octetsWritten != data.Length)
                {
                    throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                }
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }

        public async Task<byte[]> ReadAsync()
        {
            CheckConnected();

            try
            {
                var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
                var octetsRead = await _socket.ReceiveAsync(bufferSegment, SocketFlags.None);

                // Zero bytes means the peer closed the connection in an orderly way.
                if (octetsRead == 0)
                {
                    throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
                }

                return bufferSegment.Slice(0, octetsRead).ToArray();
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            CheckConnected();

            var receivedBuffer = new ArraySegment<byte>(new byte[BufferSize]);
            try
            {
                // Blocks with no timeout; extraTimeout is ignored here.
                var octetsRead = _socket.Receive(receivedBuffer);

                if (octetsRead == 0)
                {
                    throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
                }

                return receivedBuffer.Slice(0, octetsRead).ToArray();
            }
            catch (SocketException e)
            {
                throw ConnectionLost(e.Message);
            }
        }
    }
}
