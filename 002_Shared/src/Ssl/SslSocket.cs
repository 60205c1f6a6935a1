using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;

namespace Shared.Ssl
{
    /// <summary>
    /// Wraps one native TLS handle; a zero handle means not connected or already disposed, and
    /// Read, Send and Connect all check it first.
    /// </summary>
    public class SslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly int _timeout;
        private readonly string _overrideSrcIp;
        private readonly string _debugName;

        private readonly object _disposeLock = new object();

        private IntPtr _czHandle = IntPtr.Zero;
        private DateTime _connectionTime;

        public SslSocket(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp = null, int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            // The timeout defaults to 10 and is passed unchanged to every native connect, read and
            // write call.
            _timeout = timeout ?? 10;
        }

        public void Connect(string ipAddress = null)
        {
            // One instance holds at most one connection; reconnecting requires Dispose first so
            // the old native handle is not leaked.
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }

            string hostname = "";
            string ip = _url.Host;
            // An explicit address wins over DNS lookup; a null result from both means the name
            // could not be resolved.
            string resolvedAddress = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (resolvedAddress == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }
            // IPv6 literals are bracketed so the log and comparison match the bracketed form that
            // Uri.Host uses for IPv6.
            if (resolvedAddress.Contains(":"))
            {
                resolvedAddress = "[" + resolvedAddress + "]";
            }
            // When connecting to an address other than the URL host, a plain DNS name from the URL
            // is passed separately and validation targets the address actually used.
            if (resolvedAddress != _url.Host)
            {
                if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out _))
                {
                    hostname = _url.Host;
                }

                ip = resolvedAddress;
            }
            // Brackets are stripped again because the native side expects a bare address for
            // validation.
            ip = ip.Replace("[", "").Replace("]", "");
            Log.Info("Trying to connect '" + hostname + "/" + ip + "' with SPA key name '" + _spa?.Name + "'.");

            // Without a SPA config no authorization packet is sent; otherwise mode "udp-tcp" is
            // requested.
            string spaMode = _spa == null ? "none" : "udp-tcp";

            _czHandle = SslWrapper.shim_connect(_url.Host, hostname, ip, _url.Port, _timeout, false, false, null, _validationCertificate, spaMode, _spa?.Name, _spa?.Key, _overrideSrcIp, null, out var error);

            if (_czHandle == IntPtr.Zero)
            {
                Log.Info(string.Format("{0} : Connection failed. {1} - {2}", DebugInformation(), error.error_code, error.error_text));
                // Indicate that these errors are related to certificate. This way the client later knows further connection attempts with the same
                // certificate will always fail.
                throw error.error_code.ToException();

            }
            Log.Debug(DebugInformation() + " : Connect: Connected " + _debugName);
            // Recorded so LogErrorMaybe can log failures within the first 10 seconds more loudly.
            _connectionTime = DateTime.Now;
        }

        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Send: Tried to send on a closed socket");

                throw new SslConnectException("Socket is not connected.");
            }

            if (Log.IsDumpEnabled) Log.Dump(string.Format("{0} : Send: octetCount {1}, data: '{2}'",
                     DebugInformation(), data.Length, BufferAsString(data)));

            // A short write is treated as fatal: the connection is closed and never retried
            // partially.
            int bytesWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);

            if (bytesWritten != data.Length)
            {
                SslWrapper.shim_get_last_error(_czHandle, out var error);
                LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{bytesWritten}' is not equal to '{data.Length}'. " +
                              $"{error.error_code} - {error.error_text}");
                Dispose();
                throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }

        public Task SendAsync(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Newlines and carriage returns count as printable so multi-line text protocols dump as
        /// text.
        /// </summary>
        static bool IsPrintableString(string str)
        {
            foreach (char c in str)
            {
                if (Char.IsControl(c) && c != '\n' && c != '\r')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Dumps text when the bytes decode to printable UTF-8, otherwise Base64, so binary data
        /// never corrupts the log.
        /// </summary>
        static string BufferAsString(byte[] receivedBuffer)
        {
            string receivedString = Encoding.UTF8.GetString(receivedBuffer,
                                                     0, receivedBuffer.Length);
            if (IsPrintableString(receivedString))
            {
                return receivedString;
            }

            return Convert.ToBase64String(receivedBuffer);
        }

        public byte[] Read(int extraTimeout = 0)
        {
            const int bufferSize = 16384; // 16KB buffer
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Read: Tried to read on a closed socket.");

                throw new SslConnectException("Socket is not connected.");
            }

            byte[] buffer = new byte[bufferSize];
            // The extra timeout is added to the base, e.g. 10 + 5 gives 15 for this single read.
            int octetCount = SslWrapper.shim_read(_czHandle, buffer, buffer.Length, _timeout + extraTimeout);

            // A result of zero or less counts as failure; the last native error is fetched before
            // Dispose invalidates the handle.
            if (octetCount > 0)
            {
                // Only the bytes actually read are returned, so callers never see the unused part
                // of the 16 KB buffer.
                byte[] readBytes = new byte[octetCount];
                Array.Copy(buffer, readBytes, octetCount);
                if (Log.IsDumpEnabled) Log.Dump(string.Format("{0} : Read: octetCount {1}, data: '{2}'",
                    DebugInformation(), octetCount, BufferAsString(readBytes)));
                return readBytes;
            }

            SslWrapper.shim_get_last_error(_czHandle, out var error);
            LogErrorMaybe($"{DebugInformation()}: Read failed: '{error.error_code} - {error.error_text}'");
            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }

        public Task<byte[]> ReadAsync()
        {
            throw new NotSupportedException();
        }

        private string DebugInformation()
        {
            int currentThreadId = Thread.CurrentThread.ManagedThreadId;
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{currentThreadId}]]";
        }

        public void Dispose()
        {
            lock (_disposeLock)
            {
                // Guard against double closing. This is needed because .Dispose() can be called from multiple threads
                // of which the .Connect() only resets the value upon successful connection.
                if (_czHandle == IntPtr.Zero)
                {
                    return;
                }
                Log.Debug(DebugInformation() + " : Dispose " + _debugName);

                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = IntPtr.Zero;
            }
        }

        private string PrintAddress()
        {
            string returnValue = "";
            if (_url != null)
            {
                returnValue += " (" + _url.Host + ":" + _url.Port + ")";
            }

            return returnValue;
        }

        /// <summary>
        /// Failures within 10 seconds of connecting are logged at Info, later ones at Debug, e.g. a
        /// drop after 3 seconds is Info.
        /// </summary>
        private void LogErrorMaybe(string error)
        {
            if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 10)))
            {
                Log.Debug(error);
                return;
            }

            Log.Info(error);
        }
    }
}
