using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    /// <summary>
    /// JSON over HTTPS (HTTP/1.1, one connection per request). Once the CA is known (base64 DER),
    /// the server certificate must chain to exactly that CA and match the host; before that any
    /// server certificate is taken, so the CA itself can be fetched and checked by its fingerprint.
    /// Headers passed to Fetch: an HttpMethod picks the verb (default GET without a body, POST
    /// with one), a string is sent as a raw "Name: value" header line.
    /// A non-2xx status throws the matching HttpException; connection failures throw IOException,
    /// a refused server certificate CertificateInvalidException.
    /// </summary>
    public class RestFetcher : IRestFetcher
    {
        private readonly Uri _url;
        private readonly X509Certificate2 _caCertificate;
        private readonly HttpAcceptHeader _acceptHeader;
        private readonly int _timeout;

        public RestFetcher(Uri url, string caCertificate, HttpAcceptHeader acceptHeader, int timeoutSeconds)
        {
            _url = url;
            _caCertificate = string.IsNullOrEmpty(caCertificate) ? null : new X509Certificate2(Convert.FromBase64String(caCertificate));
            _acceptHeader = acceptHeader;
            _timeout = timeoutSeconds * 1000;
        }

        /// <summary>
        /// Opens and closes one connection, so an unreachable host or a refused certificate shows
        /// before the first request.
        /// </summary>
        public void Connect()
        {
            using (Open(_timeout))
            {
            }
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers, int extraTimeout = 0) where TReturnType : new()
        {
            headers ??= new object[0];
            var method = headers.OfType<HttpMethod>().DefaultIfEmpty(inData == null ? HttpMethod.Get : HttpMethod.Post).First();
            var body = inData == null ? new byte[0] : Encoding.UTF8.GetBytes(Serializer.ToJson(inData));

            var request = new StringBuilder($"{method.ToString().ToUpperInvariant()} {location} HTTP/1.1\r\nHost: {_url.Authority}\r\n");
            if (!string.IsNullOrEmpty(_acceptHeader?.Accept))
            {
                request.Append($"Accept: {_acceptHeader.Accept}\r\n");
            }
            foreach (var header in headers.OfType<string>())
            {
                request.Append(header).Append("\r\n");
            }
            if (inData != null)
            {
                request.Append("Content-Type: application/json\r\n");
            }
            request.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");

            using (var stream = Open(_timeout + extraTimeout * 1000))
            {
                var head = Encoding.ASCII.GetBytes(request.ToString());
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                stream.Flush();

                ReadResponse(stream, out var status, out var reason, out var text);
                if (status < 200 || status > 299)
                {
                    throw HttpException.FromStatus(status, reason, text);
                }
                return string.IsNullOrWhiteSpace(text) ? new TReturnType() : Serializer.ToObject<TReturnType>(text);
            }
        }

        public void Dispose()
        {
        }

        private Stream Open(int timeout)
        {
            var client = new TcpClient();
            string refusal = null;
            try
            {
                if (!client.ConnectAsync(_url.DnsSafeHost, _url.Port).Wait(timeout))
                {
                    throw new IOException($"Connecting to '{_url.Authority}' timed out.");
                }
                var stream = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) =>
                {
                    refusal = CheckServerCertificate(certificate, errors);
                    return refusal == null;
                });
                stream.ReadTimeout = timeout;
                stream.WriteTimeout = timeout;
                stream.AuthenticateAsClient(_url.DnsSafeHost);
                return stream;
            }
            catch (AggregateException e) when (e.InnerException is SocketException socketException)
            {
                client.Close();
                if (socketException.SocketErrorCode == SocketError.HostNotFound)
                {
                    throw new DnsNotResolvedException(socketException.Message);
                }
                throw new IOException(socketException.Message, socketException);
            }
            catch (Exception e) when (e is AuthenticationException || e is IOException)
            {
                client.Close();
                if (refusal == NameMismatch)
                {
                    throw new CertificateHostnameNotMatchedException();
                }
                if (refusal != null)
                {
                    throw new CertificateInvalidException(refusal);
                }
                throw e as IOException ?? new IOException(e.Message, e);
            }
        }

        private const string NameMismatch = "name mismatch";

        /// <summary>
        /// Returns why the certificate is refused, or null when it is taken.
        /// </summary>
        private string CheckServerCertificate(X509Certificate certificate, SslPolicyErrors errors)
        {
            if (_caCertificate == null)
            {
                return null;
            }
            if (certificate == null)
            {
                return $"'{_url.Host}' sent no certificate.";
            }
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return NameMismatch;
            }
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.ChainPolicy.ExtraStore.Add(_caCertificate);
                if (chain.Build(new X509Certificate2(certificate)) &&
                    chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData.SequenceEqual(_caCertificate.RawData))
                {
                    return null;
                }
            }
            return $"The certificate of '{_url.Host}' is not issued by the controller CA.";
        }

        private static void ReadResponse(Stream stream, out int status, out string reason, out string body)
        {
            var statusLine = ReadLine(stream);
            var parts = statusLine?.Split(new[] { ' ' }, 3);
            if (parts == null || parts.Length < 2 || !parts[0].StartsWith("HTTP/") || !int.TryParse(parts[1], out status))
            {
                throw new IOException($"Invalid HTTP response '{statusLine}'.");
            }
            reason = parts.Length > 2 ? parts[2] : "";

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            byte[] content;
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                content = ReadChunked(stream);
            }
            else if (headers.TryGetValue("Content-Length", out var length))
            {
                content = ReadExactly(stream, int.Parse(length));
            }
            else
            {
                var rest = new MemoryStream();
                stream.CopyTo(rest);
                content = rest.ToArray();
            }
            body = Encoding.UTF8.GetString(content);
        }

        private static byte[] ReadChunked(Stream stream)
        {
            var content = new MemoryStream();
            while (true)
            {
                var sizeLine = ReadLine(stream) ?? throw new IOException("Connection closed inside a chunked body.");
                var size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    while (!string.IsNullOrEmpty(ReadLine(stream)))
                    {
                    }
                    return content.ToArray();
                }
                var chunk = ReadExactly(stream, size);
                content.Write(chunk, 0, chunk.Length);
                ReadLine(stream);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("Connection closed before the whole response was read.");
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Reads up to CRLF (or LF); null when the connection closes before any byte.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                line.Add((byte)b);
            }
            if (b == -1 && line.Count == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }
    }
}
