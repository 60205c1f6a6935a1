using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Url;

namespace Shared.Openssl
{
    /// <summary>
    /// TLS connection through the native shim; the handle is non-zero exactly while connected, and
    /// a failed Send or Read disposes it.
    /// </summary>
    public class OpenSslSocket : ICommunication
    {
        private readonly object _disposeLock = new object();

        private readonly Uri _url;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly int _timeout;
        private readonly string _overrideSrcIp;
        private readonly string _debugName;

        /// <summary>
        /// Zero means not connected; Connect refuses to run on a non-zero handle and Dispose resets
        /// it to zero.
        /// </summary>
        private IntPtr _czHandle;
        
        private DateTime _connectionTime;

        public OpenSslSocket(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp = null,
            int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            // Seconds; the value goes straight to the shim for connect, write and read.
            _timeout = timeout ?? 10;
        }

        /// <summary>
        /// An explicit ipAddress skips the lookup; otherwise a null lookup result ends in
        /// DnsNotResolvedException.
        /// </summary>
        public void Connect(string ipAddress = null)
        {
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }

            var host = "";
            var ip = _url.Host;
            var resolvedIpAddr = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            var tlsHostname = resolvedIpAddr;

            if (tlsHostname == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }

            // IPv6 literals are bracketed only so the comparison with _url.Host matches, since Uri
            // keeps brackets in Host for IPv6.
            if (tlsHostname.Contains(":"))
            {
                tlsHostname = "[" + tlsHostname + "]";
            }

            var isIp = _url.Host.Contains(":") || IPAddress.TryParse(_url.Host, out _);
            
            // When resolution changed the address, host carries the original name, except when the
            // URL itself was an IP; there host stays empty.
            if (tlsHostname != _url.Host)
            {
                // We've resolved it to an IP
                if (!isIp)
                {
                    host = _url.Host;
                }

                ip = tlsHostname;
            }

            // The shim gets the bare address: "[::1]" becomes "::1".
            ip = ip.Replace("[", "").Replace("]", "");

            Log.Info($"Trying to connect '{host}/{ip}' with SPA key name '{_spa?.Name}'.");

            // Any SPA config selects "udp-tcp"; without one, no single-packet authorization is
            // sent.
            var spaMode = _spa == null ? "none" : "udp-tcp";
            _czHandle = OpenSslWrapper.shim_connect(_url.Host, hostname: host, ip: ip, port: _url.Port,
                timeout: _timeout, tunnel: false, dtls: false, clientP12: null, caCertificate: _validationCertificate, spaMode: spaMode,
                spaName: _spa?.Name, spaKey: _spa?.Key, overrideSrcIp: _overrideSrcIp, null, out var lastError);

            if (_czHandle == IntPtr.Zero)
            {
                Log.Info($"{DebugInformation()} : Connection failed. {lastError.error_code} - {lastError.error_text}");

                var errorCode = lastError.error_code;
                // Only certificate errors map to specific exceptions; every other code becomes a
                // generic connection failure.
                throw errorCode.ToException();
            }

            Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");
            // Marks the start of the window in which LogErrorMaybe logs failures at Info.
            _connectionTime = DateTime.Now;
        }

        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
                throw new OpenSslConnectException("Socket is not connected.");
            }

            if (Log.IsDumpEnabled)
            {
                var resendPackage = BufferAsString(data);
                Log.Dump(
                    $"{DebugInformation()} : Send: octetCount {data.Length}, data: '{resendPackage}'");
            }

            // This will block until timeout.
            var octetsWritten = OpenSslWrapper.shim_write(_czHandle, data, data.Length, _timeout);

            // A short write counts as a broken connection; the socket is disposed before throwing,
            // so a retry needs a new Connect.
            if (octetsWritten != data.Length)
            {
                OpenSslWrapper.shim_get_last_error(_czHandle, out var lastError);

                LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. " +
                              $"{lastError.error_code} - {lastError.error_text}");
                Dispose();

                throw new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }

        public Task SendAsync(byte[] data)
        {
            throw new NotSupportedException();
        }

        private static bool IsPrintableString(string str)
        {
            // check if the string is only control characters.
            foreach (var c in str)
            {
                // Newline and carriage return are allowed so text protocols dump as text; any
                // other control character switches to Base64.
                if (char.IsControl(c) && c != '\n' && c != '\r')
                {
                    return false;
                }
            }

            return true;
        }

        private static string BufferAsString(byte[] receivedBuffer)
        {
            var receivedData = System.Text.Encoding.UTF8.GetString(receivedBuffer, index: 0, receivedBuffer.Length);
            if (IsPrintableString(receivedData))
            {
                return receivedData;
            }

            var base64String = Convert.ToBase64String(receivedBuffer);
            return base64String;
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
                throw new OpenSslConnectException("Socket is not connected.");
            }

            // One call returns at most 16384 bytes; larger messages arrive over several reads.
            var receivedBuffer = new byte[16384];
            var octetCount = OpenSslWrapper.shim_read(_czHandle, receivedBuffer, receivedBuffer.Length,
                _timeout + extraTimeout);

            // Zero or negative means timeout, close or error; every such case disposes the handle
            // and throws.
            if (octetCount > 0)
            {
                var ret = new byte[octetCount];
                Array.Copy(receivedBuffer, ret, octetCount);
                if (Log.IsDumpEnabled)
                {
                    var receivedData = BufferAsString(ret);
                    Log.Dump($"{DebugInformation()} : Read: octetCount {octetCount}, data: '{receivedData}'");
                }

                return ret;
            }

            OpenSslWrapper.shim_get_last_error(_czHandle, out var lastError);

            LogErrorMaybe($"{DebugInformation()}: Read failed: '{lastError.error_code} - {lastError.error_text}'");
            Dispose();

            throw new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }

        public Task<byte[]> ReadAsync()
        {
            throw new NotSupportedException();
        }

        private string DebugInformation()
        {
            var managedThreadId = Thread.CurrentThread.ManagedThreadId;
            var debugInformation = $"{_debugName} {PrintAddress()} H{_czHandle} [[{managedThreadId}]]";
            return debugInformation;
        }

        /// <summary>
        /// Locked so concurrent callers cannot both disconnect the same handle; safe to call
        /// repeatedly.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_czHandle != IntPtr.Zero)
                {
                    Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                    OpenSslWrapper.shim_disconnect(_czHandle);
                    _czHandle = IntPtr.Zero;
                }
            }
        }

        private string PrintAddress()
        {
            var host = "";
            if (_url != null)
            {
                host += " (" + _url.Host + ":" + _url.Port + ")";
            }

            return host;
        }

        private void LogErrorMaybe(string error)
        {
            // Failures more than 10 seconds after connecting go to Debug; earlier ones, likely
            // setup problems, go to Info.
            if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 10)))
            {
                Log.Debug(error);
                return;
            }

            Log.Info(error);
        }
    }
}
