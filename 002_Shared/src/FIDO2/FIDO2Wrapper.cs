using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Shared.FIDO2
{
    /// <summary>
    /// P/Invoke entry points into the native shimfido2 library; requests and responses pass as
    /// strings.
    /// </summary>
    public static class FIDO2Wrapper
    {
        private const string DLLNAME = "shimfido2";

        /// <summary>
        /// Takes the request string and returns the library's response string; the error is written
        /// to `errorCode`.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "shim_fido2_register")]
        public static extern string shim_fido2_register(string request, out Fido2Error errorCode);

        /// <summary>
        /// Same pattern as registration.
        /// </summary>
        [DllImport(DLLNAME, EntryPoint = "shim_fido2_authenticate")]
        public static extern string shim_fido2_authenticate(string request, out Fido2Error errorCode);
    }

    /// <summary>
    /// Codes that report FIDO2 results; NoError is 0.
    /// </summary>
    [Flags]
    public enum Fido2ErrorCode
    {
        NoError = 0,
        FidoOk = NoError,
        FidoErrTx = -1,
        FidoErrRx = -2,
        FidoErrInternal = -9,
        FidoErrInvalidParameter = 2,
        PinInvalid = 31,
        FidoErrInvalidCredential = 34,
        FidoErrNoCredentials = 46,
        FidoErrOperationDenied = 39,  
        FidoErrUserActionTimeout = 47,
        FidoErrNotAllowed = 48,
        FidoErrPinRequired = 54,
        FidoErrPinInvalid = 49,
        FidoErrPinBlocked = 50,
        FidoErrPinAuthInvalid = 51,
        FidoErrPinAuthBlocked = 52,
        FidoErrActionTimeout = 58,
        /// <summary>
        /// A code for a cancellation by the user, far apart from the other values.
        /// </summary>
        UserCancelled = 999
    }
}
