using System;
using System.IO;
using System.Linq;
using System.Net;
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
    /// JSON over HTTPS, one connection per request. Once the CA is known (base64 DER), the server
    /// certificate must chain to exactly that CA and match the host; before that any server
    /// certificate is taken, so the CA itself can be fetched and checked by its fingerprint.
    /// Headers passed to Fetch: an HttpMethod picks the verb (GET when there is none), a string is
    /// sent as a "Name: value" header.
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
        /// A TLS handshake alone, so an unreachable host or a refused certificate shows before the
        /// first request.
        /// </summary>
        public void Connect()
        {
            string refusal = null;
            using (var client = new TcpClient())
            {
                try
                {
                    if (!client.ConnectAsync(_url.DnsSafeHost, _url.Port).Wait(_timeout))
                    {
                        throw new IOException($"Connecting to '{_url.Authority}' timed out.");
                    }
                    using (var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => (refusal = CheckServerCertificate(certificate, errors)) == null))
                    {
                        tls.AuthenticateAsClient(_url.DnsSafeHost);
                    }
                }
                catch (AggregateException e)
                {
                    throw new IOException(e.InnerException?.Message, e.InnerException);
                }
                catch (AuthenticationException e)
                {
                    throw Refused(refusal) ?? new IOException(e.Message, e);
                }
            }
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers, int extraTimeout = 0) where TReturnType : new()
        {
            string refusal = null;
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_url, location));
            request.Method = headers.OfType<HttpMethod>().FirstOrDefault().ToString().ToUpperInvariant();
            request.Accept = _acceptHeader?.Accept;
            request.Proxy = null;
            request.KeepAlive = false;
            request.AllowAutoRedirect = false;
            request.ServicePoint.Expect100Continue = false;
            request.Timeout = request.ReadWriteTimeout = _timeout + extraTimeout * 1000;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => (refusal = CheckServerCertificate(certificate, errors)) == null;
            foreach (var header in headers.OfType<string>())
            {
                request.Headers.Add(header);
            }
            try
            {
                if (request.Method != "GET")
                {
                    var body = inData == null ? new byte[0] : Encoding.UTF8.GetBytes(Serializer.ToJson(inData));
                    request.ContentType = "application/json";
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Read<TReturnType>(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response)
                {
                    return Read<TReturnType>(response);
                }
            }
            catch (WebException e)
            {
                throw Refused(refusal) ?? new IOException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }

        private static T Read<T>(HttpWebResponse response) where T : new()
        {
            string text;
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            var status = (int)response.StatusCode;
            if (status < 200 || status > 299)
            {
                throw HttpException.FromStatus(status, response.StatusDescription, text);
            }
            return string.IsNullOrWhiteSpace(text) ? new T() : Serializer.ToObject<T>(text);
        }

        private static Exception Refused(string refusal)
        {
            return refusal == null ? null : new CertificateInvalidException(refusal);
        }

        /// <summary>
        /// Returns why the certificate is refused, or null when it is taken.
        /// </summary>
        private string CheckServerCertificate(X509Certificate certificate, SslPolicyErrors errors)
        {
            if (_caCertificate == null)
            {
                return null;
            }
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return $"The certificate of '{_url.Host}' is missing or names another host.";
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
    }
}
