using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The JSON-RPC link to the VPN driver service: the driver's calls arrive through
    /// VpnDriverRpcService and are raised as events; requests to the driver go out through VpnRpc.
    /// </summary>
    public class VpnDriverCommunication
    {
        private const string DebugName = "vpnd";

        private readonly VpnRpc _rpc;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnErrorDelegate OnError;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event OnCommunicationStatusChangedDelegate OnStatusChanged;
        public event Action<bool> OnPauseOrResumeReceived;
        /// <summary>
        /// The driver (re)started and holds no configuration from this client.
        /// </summary>
        public event Action OnHello;

        public VpnDriverCommunicationStatus Status { get; private set; } = VpnDriverCommunicationStatus.Disconnected;

        public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
        {
            _rpc = new VpnRpc(new VpnDriverRpcService(this), communicationFactory);
            _rpc.OnDisconnected += () => SetStatus(VpnDriverCommunicationStatus.Disconnected);
        }

        /// <summary>
        /// Throws IOException when the driver cannot be reached.
        /// </summary>
        public void Connect()
        {
            _rpc.Connect();
            SetStatus(VpnDriverCommunicationStatus.Connected);
        }

        public void Close()
        {
            if (Status == VpnDriverCommunicationStatus.Connected)
            {
                _rpc.Close();
            }
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
        }

        /// <summary>
        /// Waits for the driver's answer: an error answer throws RpcException, a lost link or a
        /// timeout IOException.
        /// </summary>
        public void Request(string method, object parameters)
        {
            try
            {
                _rpc.Request(method, parameters);
            }
            catch (AggregateException e) when (e.InnerException is RemoteInvocationException remote)
            {
                throw new RpcException(new RpcError(remote.ErrorCode, remote.Message));
            }
            catch (AggregateException e)
            {
                throw new IOException(e.InnerException?.Message ?? e.Message, e.InnerException ?? e);
            }
        }

        public void Notify(string method, object parameters)
        {
            _rpc.Notification(method, parameters);
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            if (Status == status)
            {
                return;
            }

            Status = status;
            Log.Info(DebugName.CreateCallerLog($"Driver link {status}."));
            OnStatusChanged?.Invoke(status);
        }

        public void HandleError(int code, string message)
        {
            OnError?.Invoke((VpnDriverError)code, message);
        }

        /// <summary>
        /// The driver sends the statuses as an object keyed by site id.
        /// </summary>
        public void HandleOnStatusDelegate(JObject sites, string ip4, string ip6)
        {
            var statuses = sites?.ToObject<Dictionary<string, SiteStatus>>() ?? new Dictionary<string, SiteStatus>();
            OnSiteStatusChanged?.Invoke(new Sites.Types.Sites(statuses), ip4, ip6);
        }

        public void HandleOnLogDelegate(string message)
        {
            Log.Info(DebugName.CreateCallerLog(message));
        }

        public void HandleOnSendToMessage(string id, string siteId, JObject message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void HandlePauseResume(bool pause)
        {
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleHello()
        {
            Log.Info(DebugName.CreateCallerLog("Driver said hello."));
            OnHello?.Invoke();
        }
    }
}
