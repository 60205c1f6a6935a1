namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcReturnCodes
    {
        public const int SuccessCode = 0;
        public const int GeneralErrorCode = -1;
        public const int CustomMessageErrorCode = -10;

        public static readonly EmpowerJsonRpcResult GeneralSuccess = EmpowerJsonRpcResult.CreateResult(SuccessCode);
        public static readonly EmpowerJsonRpcResult GeneralError = EmpowerJsonRpcResult.CreateError(GeneralErrorCode, "General error");
    }
}
