using System;
using System.Runtime.InteropServices;

namespace Shared.Ssl
{
    /// <summary>
    /// Marked Flags but the values are sequential, so codes are compared whole, not combined bit by
    /// bit.
    /// </summary>
    [Flags]
    public enum SslErrorCode
    {
        NO_ERROR = 0,
        // the generic errors of socket/connect should be put here.
        ERR_CONNECT_GENERIC_ERROR = 1,
        ERR_CONNECT_DECODE_ERROR = 2,
        ERR_CONNECT_SSL_ERROR = 3,
        ERR_CONNECT_CLIENT_CERT_ERROR = 4,
        ERR_CONNECT_CA_CERT_ERROR = 5,
        ERR_CONNECT_NAME_ERROR = 6,
        ERR_CONNECT_TIMEOUT_ERROR = 7,
        ERR_CONNECT_SPA_ERROR = 8,
        ERR_CONNECT_CRL_ERROR = 9,
    }

    /// <summary>
    /// Pack = 1 and the fixed 512-char text buffer must match the native struct layout exactly;
    /// changing either shifts the fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SslError
    {
        public SslErrorCode error_code;
        /// <summary>
        /// ByValTStr copies an inline buffer, so longer native text is cut to fit the 512
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string error_text;
    };
}
