using System;
using System.Runtime.InteropServices;

namespace Shared.Openssl
{
    /// <summary>
    /// P/Invoke bindings to the native "shim" library; struct and parameter layouts must match the
    /// native side exactly.
    /// </summary>
    public static class OpenSslWrapper
    {
        [DllImport("shim", EntryPoint = "shim_connect")]
        public static extern IntPtr shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out OpenSslError errorCode);

        /// <summary>
        /// Field order is the marshalled layout; reordering or adding fields breaks the native call
        /// without any compile error.
        /// </summary>
        public struct ConnectArgs
        {
            /// <summary>
            /// Filled with the URL host by OpenSslSocket, separately from hostname, which may be
            /// empty.
            /// </summary>
            public string id;
            public string hostname;
            public string ip;
            public Int32 port;
            public Int32 timeout;
            public bool tunnel;
            public bool dtls;
            public string p12;
            public string ca;
            /// <summary>
            /// Set from overrideSrcIp; null is passed when no override is given.
            /// </summary>
            public string realip;
            public string clientVersion;
        }

        [DllImport("shim", EntryPoint = "shim_disconnect")]
        public static extern void shim_disconnect(IntPtr b);

        [DllImport("shim", EntryPoint = "shim_get_last_error")]
        public static extern void shim_get_last_error(IntPtr b, out OpenSslError errorCode);

        [DllImport("shim", EntryPoint = "shim_fd_read")]
        public static extern Int32 shim_fd_read(Int32 fd, byte[] buf, Int32 len, Int32 timeout);

        [DllImport("shim", EntryPoint = "shim_read")]
        public static extern Int32 shim_read(IntPtr b, byte[] buf, Int32 len, Int32 timeout);

        [DllImport("shim", EntryPoint = "shim_write")]
        public static extern Int32 shim_write(IntPtr b, byte[] buf, Int32 len, Int32 timeout);

        [DllImport("shim", EntryPoint = "shim_pkcs12_create")]
        public static extern string
            shim_pkcs12_create(string clientCertificate, string clientPrivateKey);

        [DllImport("shim", EntryPoint = "shim_rsa_keygen")]
        public static extern string shim_rsa_keygen(Int32 keySize);

        /// <summary>
        /// The delegate passed here must stay referenced on the managed side while native code may
        /// call it, or it can be collected.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

        [DllImport("shim", EntryPoint = "set_log_callback")]
        public static extern void set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer,
            ShimLogLevel logLevel);

        [DllImport("shim", EntryPoint = "shim_get_ssl_version")]
        public static extern string shim_get_ssl_version();

        [DllImport("shim", EntryPoint = "shim_read_packet")]
        public static extern Int32 shim_read_packet(IntPtr b, byte[] buf, Int32 len, Int32 timeout);

        [DllImport("shim", EntryPoint = "shim_unpack")]
        public static extern Int32 shim_unpack(byte compressionAlgorithm, byte[] inbuf, Int32 inpos, Int32 inlen, byte[] outbuf, Int32 outlen);

        [DllImport("shim", EntryPoint = "shim_pack")]
        public static extern Int32 shim_pack(byte compressionAlgorithm, byte[] inbuf, Int32 inlen, byte[] outbuf, Int32 outpos, Int32 outlen);

        [DllImport("shim", EntryPoint = "shim_log_device")]
        public static extern void shim_log_device(string msg);

        [DllImport("shim", EntryPoint = "shim_get_protocol_version")]
        public static extern Int32 shim_get_protocol_version(IntPtr b);

        [DllImport("shim", EntryPoint = "shim_mum_enable")]
        public static extern Int32 shim_mum_enable();

        [DllImport("shim", EntryPoint = "shim_mum_add_mapping")]
        public static extern Int32 shim_mum_add_mapping(string ip);

        [DllImport("shim", EntryPoint = "shim_mum_remove_mapping")]
        public static extern Int32 shim_mum_remove_mapping();

        [DllImport("shim", EntryPoint = "shim_dns_rewrite_create")]
        public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);

        [DllImport("shim", EntryPoint = "shim_dns_rewrite_request")]
        public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, Int32 pktlen);

        [DllImport("shim", EntryPoint = "shim_dns_rewrite_reply")]
        public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, Int32 pktlen);

        [DllImport("shim", EntryPoint = "shim_dns_rewrite_destroy")]
        public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

        /// <summary>
        /// Values are passed to native code as integers, so they must stay in step with the shim.
        /// </summary>
        public enum ShimLogLevel
        {
            NoLog = -1,
            Level1 = 1,
            Level2 = 2
        }
        
        private const string DLLNAME = "shim";

        /// <summary>
        /// Managed wrapper that packs the arguments into the two structs passed by reference to the
        /// native call.
        /// </summary>
        public static IntPtr shim_connect(string id, string hostname, string ip, Int32 port, Int32 timeout,
            bool tunnel, bool dtls, string clientP12, string caCertificate, string spaMode, string spaName, string spaKey,
            string overrideSrcIp, string clientVersion, out OpenSslError errorCode)
        {
            ConnectArgs args = new ConnectArgs
            {
                id = id,
                hostname = hostname,
                ip = ip,
                port = port,
                timeout = timeout,
                tunnel = tunnel,
                dtls = dtls,
                p12 = clientP12,
                ca = caCertificate,
                realip = overrideSrcIp,
                clientVersion = clientVersion
            };
        
            SpaArgs spa = new SpaArgs
            {
                mode = spaMode,
                name = spaName,
                key = spaKey,
            };
        
            return shim_connect_native(ref args, ref spa, out errorCode);
        }

        /// <summary>
        /// Same layout rule as ConnectArgs; mode is "none" or "udp-tcp" as OpenSslSocket uses it.
        /// </summary>
        public struct SpaArgs
        {
            public string mode;
            public string name;
            public string key;
        }
    }
}
