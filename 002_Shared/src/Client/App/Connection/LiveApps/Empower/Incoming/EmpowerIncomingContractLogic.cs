using System;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
    /// <summary>
    /// Runs the UI's requests of one connection against the status provider. A refused request
    /// reaches the UI as a JSON-RPC error with the refusal's code and message.
    /// </summary>
    public class EmpowerIncomingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;

        public EmpowerIncomingContractLogic(StatusProvider statusProvider)
        {
            _statusProvider = statusProvider;
        }

        public object ContractResponse(EmpowerContractLogic contractLogic)
        {
            var viewAction = _statusProvider.GetPendingConsumerActions().FindFirstViewAction();
            var result = contractLogic.Run(viewAction, _statusProvider, _statusProvider.ActionCenter);
            if (result.IsError)
            {
                Log.Debug($"'{contractLogic.GetType().Name}' refused with {result.ErrorCode}: '{result.ErrorMessage}'");
                throw new LocalRpcException(result.ErrorMessage) { ErrorCode = result.ErrorCode };
            }

            return result.Result;
        }

        /// <summary>
        /// Quitting shuts the client down; a plain logout removes the stored credentials unless the
        /// user chose to keep them.
        /// </summary>
        public void Logout(bool quit)
        {
            if (quit)
            {
                _statusProvider.Shutdown();
                return;
            }

            _statusProvider.Logout(null, !_statusProvider.AppSettings.KeepCredentials);
        }

        public void Suspend() => _statusProvider.Suspend();

        public void Resume() => _statusProvider.Resume();

        public void Dispose()
        {
        }
    }
}
