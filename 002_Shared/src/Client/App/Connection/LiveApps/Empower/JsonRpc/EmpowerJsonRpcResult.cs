namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    /// <summary>
    /// Outcome of one incoming contract: either the result object sent back to the UI, or an error
    /// code with its message, which goes out as a JSON-RPC error.
    /// </summary>
    public class EmpowerJsonRpcResult
    {
        public object Result { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
        public bool IsError { get; }

        private EmpowerJsonRpcResult(object result, int errorCode, string errorMessage, bool isError)
        {
            Result = result;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            IsError = isError;
        }

        public static EmpowerJsonRpcResult CreateResult(object result) =>
            new EmpowerJsonRpcResult(result, 0, null, false);

        public static EmpowerJsonRpcResult CreateError(int code, string message) =>
            new EmpowerJsonRpcResult(null, code, message, true);

        /// <summary>
        /// The message is meant to be shown to the user as it is.
        /// </summary>
        public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string message) =>
            CreateError(EmpowerJsonRpcReturnCodes.CustomMessageErrorCode, message);
    }
}
