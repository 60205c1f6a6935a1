using System;
using System.Collections.Generic;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Windows.Shared.Pipe;
using Windows.Shared.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap.Configuration
{
    /// <summary>
    /// As a service it updates claims directly. Otherwise it runs the update under impersonation
    /// over the user's pipe.
    /// </summary>
    public class PlapUntrustedClaimsHandler : UntrustedClaimsHandler
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly object _transceiverLock = new object();
        private PipeCommunication _pipeCommunication;
        private IPipeStreamTransceiver _streamTransceiver;
        private Func<IEnumerable<string>, List<DeviceScriptFileContract>> _deviceScriptDownloadFunction;

        public PlapUntrustedClaimsHandler(
            StatusProvider statusProvider,
            AppConfiguration config,
            int scriptTimeout,
            ITokenProvider tokenProvider)
            : base(statusProvider, config.SystemInformationProvider, config.DemandClaimProvider, config.DeviceScriptHandler, scriptTimeout, ClientType.Sso)
        {
            _tokenProvider = tokenProvider;
            _settingsManager = config.SettingsManager;
        }

        public override void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Kept so a later pipe open can repeat the update with the same download function.
            _deviceScriptDownloadFunction = downloadFunction;
            if (_settingsManager.IsService)
            {
                Log.Debug("RunDeviceClaimsUpdate as service");
                UpdateDeviceClaims(UntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            else
            {
                Log.Debug("Impersonating user to RunDeviceClaimsUpdate");
                // Without an open pipe, Impersonate only logs and the update does not run.
                Impersonate(new ImpersonateScope(() => UpdateDeviceClaims(UntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction)));
            }
        }

        protected override bool CanRunDeviceScripts()
        {
            // Device scripts run only outside service mode, where updates run in user context.
            return !_settingsManager.IsService;
        }

        public void AddStreamListener(IPipeStreamTransceiver pipeStreamTransceiver)
        {
            Log.Debug("Got new stream listener");
            // Keeps detaching the old listener and attaching the new one together when listeners
            // are swapped from different threads.
            lock (_transceiverLock)
            {
                // Detached so that only the current listener raises OnPipeStreamOpen.
                if (_streamTransceiver != null)
                    _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;
                _streamTransceiver = pipeStreamTransceiver;
                pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
            }
        }

        private void OnPipeStreamOpen(PipeCommunication pipeCommunication)
        {
            Log.Debug("ImpersonateStreamOpen");
            _pipeCommunication = pipeCommunication;
            // Each newly opened pipe becomes the one used for impersonation until it disconnects.
            _pipeCommunication.OnDisconnected += PipeCommunicationOnDisconnected;

            Log.Info("Updating device claims in user context.");
            StartDeviceClaimsUpdate(_tokenProvider.AuthenticationData.OnDemandClaims, _tokenProvider.AuthenticationData.DeviceScriptChecksums, _deviceScriptDownloadFunction);
            Log.Info("Renewing entitlements token to use the new device claims.");
            // Expiring the entitlements forces a renewal that carries the claims just updated.
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        private void PipeCommunicationOnDisconnected()
        {
            Log.Debug("Pipe stream disconnected");
            _pipeCommunication = null;
        }

        private void Impersonate(ImpersonateScope scope)
        {
            try
            {
                if (_pipeCommunication != null)
                    _pipeCommunication.Impersonate(scope);
            else
                Log.Debug("No pipe communication exists for impersonation.");
        }
        catch (InvalidOperationException e)
        {
            // A pipe that closed before the call throws here. The update is then skipped and
            // logged.
            Log.Error($"Tried accessing closed pipe '{e.Message}'");
        }
    }
}
}
