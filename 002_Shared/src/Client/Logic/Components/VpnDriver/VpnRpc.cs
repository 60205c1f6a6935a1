using System;
using System.IO;
using Shared.Service.Interfaces;
using StreamJsonRpc;
using Shared.Debug;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Class to do VPN <-> Driver communication. This involves exchanging raw VPN byte data and VPN state change events.
    /// </summary>
    public class VpnRpc
    {
        /// <summary>
        /// Null until Connect succeeds and again after Close; every access goes through
        /// _threadLock.
        /// </summary>
        private JsonRpc _rpc;
        private readonly object _threadLock = new object();
        public delegate void DisconnectedDelegate();
        public event DisconnectedDelegate OnDisconnected;
        private readonly VpnDriverRpcService _service;
        private readonly ITextCommunicationFactory _vpnDriverCommunicationFactory;

        public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            this._service = service;
            this._vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        }

        public void Close()
        {
            lock (_threadLock)
            {
                if (_rpc == null)
                {
                    Log.Warn("RPC not started");
                    return;
                }
                // Unhook before disposing so a deliberate Close does not raise OnDisconnected.
                _rpc.Disconnected -= RpcOnDisconnected;
                _rpc.Dispose();
                _rpc = null;
            }
        }

        public void Connect()
        {
            lock (_threadLock)
            {
                // Reconnecting tears down the old channel first; the lock is reentrant, so calling
                // Close here does not deadlock.
                if (_rpc != null)
                {
                    Log.Debug("RPC already started");
                    Close();
                    _rpc = null;
                }
                // Any failure while opening the stream or starting the channel reaches callers as
                // an IOException.
                try
                {
                    var stream = _vpnDriverCommunicationFactory.Create();
                    _rpc = JsonRpcFactory.CreateJsonRpc(stream, "VpnRpc", _service);
                    // Subscribe before StartListening so a drop right after start is still
                    // reported.
                    _rpc.Disconnected += RpcOnDisconnected;
                    _rpc.StartListening();
                }
                catch (InvalidOperationException e)
                {
                    throw new IOException(e.Message, e);
                }
                catch (Exception e)
                {
                    throw new IOException(e.Message, e);
                }
            }
        }

        private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
        {
            OnDisconnected?.Invoke();
        }

        /// <summary>
        /// Send a Json-Rpc notification message
        /// </summary>
        /// <param name="method">method to send</param>
        /// <param name="parameter">must be an array or object or null</param>
        public void Notification(string method, object parameter)
        {
            // Fire-and-forget: the send is not awaited, and nothing is sent while the channel is
            // closed.
            lock (_threadLock)
            {
                if (parameter == null)
                {
                    _rpc?.NotifyAsync(method);
                    return;
                }
                _rpc?.NotifyWithParameterObjectAsync(method, parameter);
            }
        }

        /// <summary>
        /// Blocks the caller until the driver replies or the shared timeout cancels; it does
        /// nothing if not connected.
        /// </summary>
        public void Request(string method, object parameters)
        {
            lock (_threadLock)
            {
                // A timeout or driver error surfaces as an AggregateException from Wait.
                using (var cts = CommunicationHelper.GetTimeoutTokenSource())
                {
                    _rpc?.InvokeWithParameterObjectAsync(method, parameters, cts.Token).Wait();
                }
            }
        }

        /// <summary>
        /// Send a Json-Rpc request, and return deserialized response
        /// </summary>
        /// <param name="method">method to send</param>
        /// <param name="parameters">must be an array or object or null</param>
        /// <typeparam name="T">Type to deserialize into</typeparam>
        public T Request<T>(string method, object parameters)
        {
            // Unlike the untyped overload, this has no null guard, so calling it before Connect
            // throws.
            lock (_threadLock)
            {
                using (var cts = CommunicationHelper.GetTimeoutTokenSource())
                {
                    return _rpc.InvokeWithParameterObjectAsync<T>(method,
                        parameters,
                        cts.Token).Result;
                }
            }
        }
    }
}
