namespace Shared.Communication.Rpc
{
    /// <summary>
    /// The error object of a JSON-RPC response.
    /// </summary>
    public class RpcError
    {
        public int Code { get; }
        public string Message { get; }

        public RpcError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Code}: {Message}";
        }
    }
}
