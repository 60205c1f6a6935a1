using System;
using System.Runtime.InteropServices;

namespace Shared.Ssl
{
    /// <summary>
    /// P/Invoke bindings for the native TLS helper; struct field order and types must match the
    /// native layout exactly.
    /// </summary>
    public static class SslWrapper
    {
		// native library name
		private const string DLLNAME = "shim";

		// Connection args as a struct.
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct ConnectArgs
		{
			public string id;
			public string hostname;
			public string ip;
			public int port;
			public int timeout;
			public bool tunnel;
			public bool dtls;
			/// <summary>
			/// Marshalled as a single byte, unlike tunnel and dtls which use the default 4-byte
			/// bool, so the native struct must match this mix.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)]
			public bool no_crl;
			public string p12;
			public string ca;
			public string realip;
            public string clientVersion;
        }

        /// <summary>
        /// StdCall must match the native callback's calling convention; the delegate must also stay
        /// referenced for as long as native code may call it, or the GC can collect it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LogCallback(string output);

        /// <summary>
        /// -1 turns native logging off; higher levels are more verbose.
        /// </summary>
        public enum ShimLogLevel 
        {
            NoLog = -1,
            Level1 = 1,  // Info, normal behavior
            Level2 = 2,  // For debugging purposes
        }

        // SPA structure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SpaArgs
        {
            public string mode;
            public string name;
            public string key;
        }

		// SslWrapper.shim_connect
		[DllImport(DLLNAME, EntryPoint = "shim_connect")]
		public static extern IntPtr shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out SslError errorCode);

        // SslWrapper.shim_disconnect
        [DllImport(DLLNAME, EntryPoint = "shim_disconnect")]
        public static extern void shim_disconnect(IntPtr b);

        // SslWrapper.shim_get_last_error
        [DllImport(DLLNAME, EntryPoint = "shim_get_last_error")]
        public static extern void shim_get_last_error(IntPtr b, out SslError errorCode);

		// SslWrapper.shim_fd_read
		[DllImport(DLLNAME, EntryPoint = "shim_fd_read")]
		public static extern Int32 shim_fd_read(Int32 fd, Byte[] buf, Int32 len, Int32 timeout);

		// SslWrapper.shim_read
		[DllImport(DLLNAME, EntryPoint = "shim_read")]
		public static extern Int32 shim_read(IntPtr b, Byte[] buf, Int32 len, Int32 timeout);

		// SslWrapper.shim_write
		// The tunnel writes pass no timeout: 0 waits until the packet is written.
		[DllImport(DLLNAME, EntryPoint = "shim_write")]
		public static extern Int32 shim_write(IntPtr b, Byte[] buf, Int32 len, Int32 timeout = 0);

        // SslWrapper.shim_pkcs12_create
        [DllImport(DLLNAME)]
        public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);

        // SslWrapper.shim_rsa_keygen
        [DllImport(DLLNAME)]
        public static extern string shim_rsa_keygen(int keySize);

        // SslWrapper.set_log_callback
        // https://msdn.microsoft.com/en-us/library/ms182161.aspx
        [DllImport(DLLNAME)]
        public static extern void set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)]LogCallback callbackPointer, ShimLogLevel logLevel);

        // SslWrapper.shim_get_ssl_version
        [DllImport(DLLNAME, EntryPoint = "shim_get_ssl_version")]
		public static extern string shim_get_ssl_version();

		// v2 functions

		// SslWrapper.shim_read_packet
		[DllImport(DLLNAME, EntryPoint = "shim_read_packet")]
		public static extern Int32 shim_read_packet(IntPtr b, Byte[] buf, Int32 len, Int32 timeout);

		// SslWrapper.shim_unpack
		[DllImport(DLLNAME, EntryPoint = "shim_unpack")]
		public static extern Int32 shim_unpack(Byte compressionAlgorithm,
			Byte[] inbuf, Int32 inpos, Int32 inlen,
			Byte[] outbuf, Int32 outlen);

		// SslWrapper.shim_pack
		[DllImport(DLLNAME, EntryPoint = "shim_pack")]
		public static extern Int32 shim_pack(Byte compressionAlgorithm,
			Byte[] inbuf, Int32 inlen,
			Byte[] outbuf, Int32 outpos, Int32 outlen);

        // SslWrapper.shim_log_device
		[DllImport(DLLNAME)]
        public static extern void shim_log_device(string msg);

		// SslWrapper.shim_get_protocol_version
		[DllImport(DLLNAME, EntryPoint = "shim_get_protocol_version")]
		public static extern Int32 shim_get_protocol_version(IntPtr b);

        // Mac-UN-Masq functions - bypass IP filtering on specific routers
        // This is the enable function, applies global rule
        [DllImport(DLLNAME, EntryPoint = "shim_mum_enable")]
        public static extern Int32 shim_mum_enable();

        // SslWrapper.shim_mum_add_mapping
        // This function adds a mac to ip mapping
        [DllImport(DLLNAME, EntryPoint = "shim_mum_add_mapping")]
        public static extern Int32 shim_mum_add_mapping(string ip);

        // SslWrapper.shim_mum_remove_mapping
        // This function removes the mac to ip mapping, to prevent the ip to be mapped to mac addresses that are outside our network.
        [DllImport(DLLNAME, EntryPoint = "shim_mum_remove_mapping")]
        public static extern Int32 shim_mum_remove_mapping();

        // SslWrapper.shim_dns_rewrite_create
        // This function initializes the dns rewrite context
        [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_create")]
        public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);

        // SslWrapper.shim_dns_rewrite_request
        // This function rewrites dns request
        [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_request")]
        public static extern void shim_dns_rewrite_request(IntPtr ctx, Byte[] pkt, Int32 pktlen);

        // SslWrapper.shim_dns_rewrite_reply
        // This function rewrites dns response
        [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_reply")]
        public static extern void shim_dns_rewrite_reply(IntPtr ctx, Byte[] pkt, Int32 pktlen);

        // SslWrapper.shim_dns_rewrite_destroy
        // This function destroys the dns rewrite context
        [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_destroy")]
        public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

        /// <summary>
        /// Packs the flat arguments into the two native structs; null strings marshal as null
        /// pointers.
        /// </summary>
        public static IntPtr shim_connect(string id,
            string hostname,
            string ip,
            int port,
            int timeout,
            bool tunnel,
            bool dtls,
            string clientP12,
            string caCertificate,
            string spaMode,
            string spaName,
            string spaKey,
            string overrideSrcIp,
            string clientVersion,
            out SslError errorCode
           )
        {
            var connectArgs = new ConnectArgs
            {
                id = id,
                hostname = hostname,
                ip = ip,
                port = port,
                timeout = timeout,
                tunnel = tunnel,
                dtls = dtls,
                no_crl = false,
                p12 = clientP12,
                ca = caCertificate,
                realip = overrideSrcIp,
                clientVersion = clientVersion
            };

            var spaArgs = new SpaArgs
            {
                mode = spaMode,
                name = spaName,
                key = spaKey
            };
            // Returns zero on failure, with details in errorCode.
            return shim_connect_native(ref connectArgs, ref spaArgs, out errorCode);
        }
    }
}
