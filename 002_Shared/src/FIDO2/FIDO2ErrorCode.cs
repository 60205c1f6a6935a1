using System;

namespace Shared.FIDO2
{
	/// <summary>
	/// Marked as flags, yet the values are distinct codes, some negative, and should be compared
	/// for equality, not combined.
	/// </summary>
	[Flags]
	public enum FIDO2ErrorCode
	{
		NO_ERROR = 0,
		FIDO_ERR_TX = -1,
		FIDO_ERR_RX = -2,
		FIDO_ERR_INTERNAL = -9,
		PIN_INVALID = 0x1F,
		FIDO_ERR_INVALID_CREDENTIAL = 0x22,
		FIDO_ERR_NO_CREDENTIALS = 0x2E,
		FIDO_ERR_OPERATION_DENIED = 0x27,
		FIDO_ERR_USER_ACTION_TIMEOUT = 0x2F,
		FIDO_ERR_NOT_ALLOWED = 0x30,
		FIDO_ERR_PIN_REQUIRED = 0x36,
		FIDO_ERR_PIN_INVALID = 0x31,
		FIDO_ERR_PIN_BLOCKED = 0x32,
		FIDO_ERR_PIN_AUTH_INVALID = 0x33,
		FIDO_ERR_PIN_AUTH_BLOCKED = 0x34,
		FIDO_ERR_ACTION_TIMEOUT = 0x3A,
		USER_CANCELLED = 0x3E7
	}
}
