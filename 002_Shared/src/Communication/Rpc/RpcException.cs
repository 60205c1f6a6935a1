using System;

namespace Shared.Communication.Rpc
{
    /// <summary>
    /// A JSON-RPC call that the peer answered with an error.
    /// </summary>
    public class RpcException : Exception
    {
        public RpcError RpcError { get; }

        public RpcException(RpcError rpcError) : base(rpcError.Message)
        {
            RpcError = rpcError;
        }
    }
}
