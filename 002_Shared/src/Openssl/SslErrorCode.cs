using System;

namespace Shared.Openssl
{
	/// <summary>
	/// Values are sequential codes, not bit flags; compare them directly.
	/// </summary>
	[Flags]
	public enum SslErrorCode
	{
		NO_ERROR = 0,
		ERR_CONNECT_GENERIC_ERROR = 1,
		ERR_CONNECT_DECODE_ERROR = 2,
		ERR_CONNECT_SSL_ERROR = 3,
		ERR_CONNECT_CLIENT_CERT_ERROR = 4,
		ERR_CONNECT_CA_CERT_ERROR = 5,
		ERR_CONNECT_NAME_ERROR = 6,
		ERR_CONNECT_TIMEOUT_ERROR = 7,
		ERR_CONNECT_SPA_ERROR = 8
	}
}
