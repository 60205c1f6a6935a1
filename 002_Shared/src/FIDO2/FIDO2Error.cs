using System.Runtime.InteropServices;

namespace Shared.FIDO2
{
    /// <summary>
    /// Layout must match the native error struct: packed, with an inline 256-character text buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FIDO2Error
    {
        public FIDO2ErrorCode error_code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string error_text;

        /// <summary>
        /// Credential not present or not permitted; retrying with the same key will not help.
        /// </summary>
        public bool IsInvalidKey() => error_code == FIDO2ErrorCode.FIDO_ERR_INVALID_CREDENTIAL ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_NO_CREDENTIALS ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_NOT_ALLOWED;

        public bool IsPinRequired() => error_code == FIDO2ErrorCode.FIDO_ERR_PIN_REQUIRED;

        /// <summary>
        /// Both PIN_INVALID and FIDO_ERR_PIN_INVALID count, together with blocked PIN states.
        /// </summary>
        public bool IsPinInvalid() => error_code == FIDO2ErrorCode.PIN_INVALID ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_PIN_INVALID ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_PIN_BLOCKED ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_INVALID ||
                                      error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_BLOCKED;

        /// <summary>
        /// Transport and timeout errors, plus a denied operation, are treated as retryable.
        /// </summary>
        public bool ShouldRetry() => error_code == FIDO2ErrorCode.FIDO_ERR_TX ||
                                     error_code == FIDO2ErrorCode.FIDO_ERR_RX ||
                                     error_code == FIDO2ErrorCode.FIDO_ERR_OPERATION_DENIED ||
                                     error_code == FIDO2ErrorCode.FIDO_ERR_USER_ACTION_TIMEOUT ||
                                     error_code == FIDO2ErrorCode.FIDO_ERR_ACTION_TIMEOUT ;
    }
}
