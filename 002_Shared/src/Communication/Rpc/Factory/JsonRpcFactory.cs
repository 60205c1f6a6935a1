using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory
{
    public static class JsonRpcFactory
    {
        /// <summary>
        /// JSON-RPC over newline-delimited messages, as the UI link, the gateway control channel and the
        /// driver pipe speak it: each outgoing message ends in "\n". A null target makes a client that
        /// serves no methods. The caller subscribes to its events, then starts listening.
        /// </summary>
        public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string debugName, object target)
        {
            var stream = communication.AsStream(debugName);
            var messageHandler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());

            return new JsonRpc(messageHandler, target) { TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName) };
        }
    }
}
