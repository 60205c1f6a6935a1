using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Sends one-way JSON-RPC notifications to the UI; no reply is awaited.
    /// </summary>
    public class EmpowerContractSender
    {
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;

        public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc)
        {
            _jsonRpc = jsonRpc;
        }

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
        {
            SendContract("storedSettings", storedSettingsContract);
        }

        public void SendWeblink(WeblinkContract weblinkContract)
        {
            SendContract("webLink", weblinkContract);
        }

        public void SendSamlLink(WeblinkContract weblinkContract)
        {
            SendContract("samlLink", weblinkContract);
        }

        /// <summary>
        /// Failures listed in the filter are logged and swallowed so a broken UI link does not
        /// propagate into callers; other exceptions still propagate.
        /// </summary>
        private void SendContract(string method, object contract)
        {
            try
            {
                // The token source is disposed as soon as the notification has been started, since
                // the returned task is not awaited here.
                using (var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource())
                {
                    _jsonRpc
                        .NotifyWithParameterObjectAsync(method, contract)
                        .WithCancellation(timeoutTokenSource.Token);
                }
            }
            catch (Exception err) when (
                err is IOException ||
                err is TaskCanceledException ||
                err is AggregateException)
            {
                Log.Error($"Sending empower contract failed: {err.Message}");
            }
        }
    }
}
