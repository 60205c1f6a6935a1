using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Remote methods the driver calls over JSON-RPC; each one forwards to VpnDriverCommunication,
    /// and the method names must match those the driver sends.
    /// </summary>
    public class VpnDriverRpcService
    {
        private readonly VpnDriverCommunication _vpnDriverCommunication;

        public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
        {
            _vpnDriverCommunication = vpnDriverCommunication;
        }

        [JsonRpcMethod("error")]
        public void Error(int code, string message)
        {
            _vpnDriverCommunication.HandleError(code, message);
        }

        [JsonRpcMethod("status")]
        public void Status(string id, JObject sites, string ip4 = null, string ip6 = null)
        {
            _vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);
        }

        [JsonRpcMethod("log")]
        public void Log(string message)
        {
            _vpnDriverCommunication.HandleOnLogDelegate(message);
        }

        [JsonRpcMethod("send-to")]
        public void SendTo(JToken token)
        {
            var message = token.ToObject<VpnSendToContract>();
            if (message == null)
            {
                Debug.Log.Warn("Failed to parse object");
                return;
            }

            _vpnDriverCommunication.HandleOnSendToMessage(message.id, message.siteId, message.message);
        }

        [JsonRpcMethod("send-to-error")]
        public void SendToError(string id, string siteId)
        {
            _vpnDriverCommunication.HandleOnSendToError(id, siteId);
        }

        /// <summary>
        /// Pause and resume share one handler; true means pause.
        /// </summary>
        [JsonRpcMethod("pause")]
        public void Pause() {
            _vpnDriverCommunication.HandlePauseResume(true);
        }

        [JsonRpcMethod("resume")]
        public void Resume() {
            _vpnDriverCommunication.HandlePauseResume(false);
        }

        [JsonRpcMethod("hello")]
        public void Hello() {
            _vpnDriverCommunication.HandleHello();
        }
    }
}
