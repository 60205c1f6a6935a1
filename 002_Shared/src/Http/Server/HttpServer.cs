using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Thread;

namespace Shared.Http.Server
{
    /// <summary>
    /// A small HTTP/1.1 server on the loopback interface: one request per connection, each handed
    /// to the executor. Port 0 lets the system choose the port, which Port then tells.
    /// </summary>
    public class HttpServer
    {
        private const int ReadTimeout = 10000;
        private static readonly byte[] HeaderEnd = { 13, 10, 13, 10 };

        private readonly IHttpExecutor _executor;
        private readonly TcpListener _listener;
        private volatile bool _running;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public HttpServer(int port, IHttpExecutor executor)
        {
            _executor = executor;
            _listener = new TcpListener(IPAddress.Loopback, port);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Lets a fixed port be taken again while the last callback's connection lingers.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
        }

        /// <exception cref="SocketException">The port is taken.</exception>
        public void Start()
        {
            _listener.Start();
            _running = true;
            Log.Debug($"HTTP server listening on port {Port}");
            LongThread.Run(AcceptConnections, "HTTP server " + Port);
        }

        public void Stop()
        {
            if (!_running)
            {
                return;
            }

            _running = false;
            _listener.Stop();
        }

        private void AcceptConnections()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    Task.Run(() => HandleConnection(client));
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    if (_running)
                    {
                        Log.Warn($"HTTP server stopped accepting: {e.Message}");
                        _running = false;
                    }
                }
            }
        }

        private void HandleConnection(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = ReadTimeout;
                    var request = ReadRequest(stream, out var badRequest);
                    if (request == null && !badRequest)
                    {
                        return;
                    }

                    var response = badRequest ? new HttpResponse(400) : Execute(request);
                    var bytes = response.ToBytes();
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException e)
                {
                    Log.Debug($"HTTP connection failed: {e.Message}");
                }
            }
        }

        private HttpResponse Execute(HttpRequest request)
        {
            try
            {
                return _executor.Execute(request);
            }
            catch (Exception e)
            {
                Log.Error($"HTTP request '{request.Method} {request.Uri}' failed: {e.Message}");
                return new HttpResponse(500);
            }
        }

        /// <summary>
        /// Null when the peer closes before a whole request arrived; badRequest when the request line
        /// cannot be read.
        /// </summary>
        private static HttpRequest ReadRequest(Stream stream, out bool badRequest)
        {
            badRequest = false;
            var state = HttpRequestReaderState.WaitingForHeader;
            var received = new MemoryStream();
            var chunk = new byte[4096];
            var bodyStart = 0;
            var contentLength = 0;
            string[] headerLines = null;

            while (true)
            {
                if (state == HttpRequestReaderState.WaitingForHeader)
                {
                    var end = IndexOf(received.GetBuffer(), (int)received.Length, HeaderEnd);
                    if (end >= 0)
                    {
                        bodyStart = end + HeaderEnd.Length;
                        headerLines = Encoding.ASCII.GetString(received.GetBuffer(), 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                        var lengthLine = headerLines.FirstOrDefault(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                        contentLength = lengthLine == null ? 0 : int.Parse(lengthLine.Substring(15).Trim());
                        state = HttpRequestReaderState.WaitingForPayload;
                    }
                }

                if (state == HttpRequestReaderState.WaitingForPayload && received.Length - bodyStart >= contentLength)
                {
                    break;
                }

                var read = stream.Read(chunk, 0, chunk.Length);
                if (read == 0)
                {
                    return null;
                }

                received.Write(chunk, 0, read);
            }

            var requestLine = headerLines[0].Split(' ');
            if (requestLine.Length != 3 || !Enum.TryParse(requestLine[0], true, out HttpMethod method))
            {
                badRequest = true;
                return null;
            }

            var headers = new HttpHeaderDictionary();
            foreach (var line in headerLines.Skip(1))
            {
                var separator = line.IndexOf(':');
                if (separator > 0)
                {
                    headers[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }

            var body = new byte[contentLength];
            Array.Copy(received.GetBuffer(), bodyStart, body, 0, contentLength);
            return new HttpRequest(method, new HttpUri(requestLine[1]), headers, body);
        }

        private static int IndexOf(byte[] buffer, int length, byte[] pattern)
        {
            for (var i = 0; i <= length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
