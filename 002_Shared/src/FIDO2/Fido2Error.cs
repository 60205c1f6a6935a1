using System.Runtime.InteropServices;

namespace Shared.FIDO2
{
    /// <summary>
    /// Layout must match the native error struct: packed, with an inline 256-character text buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Fido2Error
    {
        public Fido2ErrorCode error_code;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string error_text;

        /// <summary>
        /// Credential not present or not permitted; retrying with the same key will not help.
        /// </summary>
        public bool IsInvalidKey() => error_code == Fido2ErrorCode.FidoErrInvalidCredential ||
                                      error_code == Fido2ErrorCode.FidoErrNoCredentials ||
                                      error_code == Fido2ErrorCode.FidoErrNotAllowed;

        public bool IsPinRequired() => error_code == Fido2ErrorCode.FidoErrPinRequired;

        /// <summary>
        /// Both PinInvalid and FidoErrPinInvalid count, together with blocked PIN states.
        /// </summary>
        public bool IsPinInvalid() => error_code == Fido2ErrorCode.PinInvalid ||
                                      error_code == Fido2ErrorCode.FidoErrPinInvalid ||
                                      error_code == Fido2ErrorCode.FidoErrPinBlocked ||
                                      error_code == Fido2ErrorCode.FidoErrPinAuthInvalid ||
                                      error_code == Fido2ErrorCode.FidoErrPinAuthBlocked;

        /// <summary>
        /// Transport and timeout errors, plus a denied operation, are treated as retryable.
        /// </summary>
        public bool ShouldRetry() => error_code == Fido2ErrorCode.FidoErrTx ||
                                     error_code == Fido2ErrorCode.FidoErrRx ||
                                     error_code == Fido2ErrorCode.FidoErrOperationDenied ||
                                     error_code == Fido2ErrorCode.FidoErrUserActionTimeout ||
                                     error_code == Fido2ErrorCode.FidoErrActionTimeout ;
    }
}
