using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Holds the current untrusted claims token, rebuilds it on request and raises
    /// OnUntrustedClaimsTokenUpdated when the rebuilt token differs from the previous one.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler, IUntrustedClaimsTokenConsumer
    {
        private readonly StatusProvider _statusProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly int _scriptTimeout;
        private readonly ClientType _clientType;
        /// <summary>
        /// Limits stack trace logging to the first failure, so repeated update failures log only
        /// their messages.
        /// </summary>
        private bool _stacktracePrinted;
        public event UntrustedClaimsTokenUpdated? OnUntrustedClaimsTokenUpdated;

        public UntrustedClaimsToken? UntrustedClaimsToken { get; private set; }

        public UntrustedClaimsHandler(StatusProvider statusProvider, App.Configuration.AppConfiguration appConfig, int scriptTimeout, ClientType clientType) : this(statusProvider, appConfig.SystemInformationProvider, appConfig.DemandClaimProvider, appConfig.DeviceScriptHandler, scriptTimeout, clientType)
        {
        }

        private readonly object _deviceClaimLock = new();

        public UntrustedClaimsHandler(StatusProvider statusProvider, ISystemInformationProvider systemInformationProvider, IOnDemandClaimProvider demandClaimProvider, IDeviceScriptHandler deviceScriptHandler, int scriptTimeout, ClientType clientType)
        {
            UntrustedClaimsToken = new UntrustedClaimsToken();
            _statusProvider = statusProvider;
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = demandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _scriptTimeout = scriptTimeout;
            _clientType = clientType;
        }

        /// <summary>
        /// Replaces the token with an empty one without raising the update event.
        /// </summary>
        public void CleanUp()
        {
            UntrustedClaimsToken = new UntrustedClaimsToken();
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            UntrustedClaimsToken.AddReasonClaim(claimSuffix, value);
            NotifyOnUntrustedClaimsTokenUpdated(UntrustedClaimsToken);
        }

        /// <summary>
        /// Exceptions are logged and swallowed so a failed update leaves the previous token in
        /// place; script handler cleanup runs on every path.
        /// </summary>
        public virtual void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            try
            {
                UpdateDeviceClaims(UntrustedClaimsToken!, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception ex)
            {
                Log.Error("Device claim update failed '" + ex.Message + "'");

                if (!_stacktracePrinted)
                {
                    Log.Error(ex.StackTrace);
                    _stacktracePrinted = true;
                }
            }
            finally
            {
                _deviceScriptHandler.CleanUp();
            }
        }
        /// <summary>
        /// Only one update runs at a time; the token is replaced inside the lock and listeners are
        /// notified after it is released.
        /// </summary>
        protected void UpdateDeviceClaims(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            var untrustedClaimsTokenChanged = false;
            UntrustedClaimsToken? changedUntrustedClaimsToken = null;

            // prevent multiple parallel processing
            lock (_deviceClaimLock)
            {
                // A null old token is treated as empty, so the first update always compares
                // against an empty token.
                oldUntrustedClaimsToken ??= new UntrustedClaimsToken();

                // Renew or migrate claims
                var migratedUntrustedClaimsToken = DeviceClaimCollector.RenewAndMigrateClaims(_systemInformationProvider, oldUntrustedClaimsToken, _clientType, !CanRunDeviceScripts());

                // Get new claims
                changedUntrustedClaimsToken = RetrieveNewUntrustedClaimsToken(
                    migratedUntrustedClaimsToken, 
                    onDemandClaims, 
                    deviceScriptChecksums, 
                    downloadFunction);

                // Add current SPA key
                AddSpaKeyAndProfileNameClaim(changedUntrustedClaimsToken);

                // Must be assigned before the comparison below, which only decides whether to
                // notify.
                UntrustedClaimsToken = changedUntrustedClaimsToken;
                untrustedClaimsTokenChanged = !oldUntrustedClaimsToken.Equals(changedUntrustedClaimsToken);
            }

            // execute outside of locked block to prevent blocking
            if (untrustedClaimsTokenChanged)
            {
                NotifyOnUntrustedClaimsTokenUpdated(changedUntrustedClaimsToken);
            }
        }

        /// <summary>
        /// Does nothing when no profile is selected; otherwise falls back to the built-in SPA name
        /// when the profile has no SPA.
        /// </summary>
        private void AddSpaKeyAndProfileNameClaim(UntrustedClaimsToken token)
        {
            var profile = _statusProvider.AppSettings?.Setup?.SelectedProfile;
            if (profile == null)
                return;
            var spaKey = profile.ControllerUrl.Spa != null ? profile.ControllerUrl.Spa.Name : SpaConfig.BuiltIn().Name;
            token.AddClaim("spaKey", spaKey);
            token.AddClaim("profileName", profile.Name);
        }

        /// <summary>
        /// Mutates and returns the token it is given; script results are added from continuations
        /// running on the thread pool.
        /// </summary>
        private UntrustedClaimsToken RetrieveNewUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            var scriptTasks = new Dictionary<string, Task<string>>();
            if (deviceScriptChecksums != null && deviceScriptChecksums.Count > 0)
            {
                scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
            }
            var scriptRunTasks = new List<Task>();

            Log.Info("Processing on-demand claims.");
            // A null claim list is treated as empty.
            foreach (var onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>())
            {
                // When scripts are not allowed, runScript claims fall through to the on-demand
                // provider like any other claim.
                if (CanRunDeviceScripts() && onDemandClaim.Command == "runScript")
                {
                    // Scripts that could not be prepared are skipped.
                    var scriptName = onDemandClaim.Parameters["name"];
                    if (!scriptTasks.ContainsKey(scriptName))
                    {
                        Log.Warn($"Failed to execute script '{scriptName}'.");
                        continue;
                    }

                    // Do not wait for result. Just start this and continue.
                    scriptRunTasks.AddRange(RunDeviceScript(untrustedClaimsToken, _scriptTimeout, onDemandClaim, scriptTasks, scriptName));
                    continue;
                }

                // No device script. Get from Provider.
                var value = DeviceClaimCollector.GetOnDemandClaimValue(_onDemandClaimProvider, onDemandClaim);
                // A null provider value adds no claim, leaving any claim renewed earlier
                // unchanged.
                if (value != null)
                    untrustedClaimsToken.AddClaim(onDemandClaim.ClaimName, value);
            }

            // wait for requested on-demand device scripts (maximum 'scriptTimeout' milliseconds) 
            // afterwards save untrustedClaimsToken
            if (scriptRunTasks.Count > 0)
            {
                // After the timeout, scripts still running may add claims to the already returned
                // token later.
                try
                {
                    if (!Task.WaitAll(scriptRunTasks.ToArray(), _scriptTimeout))
                        Log.Warn($"Not all on-demand device scripts are complete after {_scriptTimeout} milliseconds.");
                }
                catch (AggregateException)
                {
                    // Failed or canceled scripts are reported by their result continuations.
                }

            }

            return untrustedClaimsToken;
        }

        protected virtual bool CanRunDeviceScripts()
        {
            return !DeviceClaimCollector.IsService(_clientType);
        }

        /// <summary>
        /// Returns both the run task and its result continuation so the caller waits until the
        /// claim has been written, not merely until the script ended.
        /// </summary>
        private IEnumerable<Task> RunDeviceScript(UntrustedClaimsToken untrustedClaimsToken, int runScriptTimeout, OnDemandClaimContract onDemandClaim, Dictionary<string, Task<string>> scriptTasks, string scriptName)
        {
            var retList = new List<Task>();
            onDemandClaim.Parameters.TryGetValue("args", out var claimArgs);
            var runTask = _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], claimArgs, runScriptTimeout);
            var resultHandleTask = runTask.ContinueWith(task =>
                {
                    try
                    {
                        var scriptResult = task.Result;
                        // Empty or null script output adds no claim.
                        if (!string.IsNullOrEmpty(scriptResult))
                            untrustedClaimsToken.AddClaim(onDemandClaim.ClaimName, scriptResult);
                    }
                    catch (AggregateException aggregateException)
                    {
                        Log.Warn($"Run script '{scriptName}' has failed. Reason: {aggregateException.InnerException?.Message}");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default
            );

            retList.Add(runTask);
            retList.Add(resultHandleTask);

            return retList;
        }

        private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // The download runs on the thread pool; saving waits on it through the handler.
            var downloadTask = Task.Run(() => downloadFunction(scriptsToDownload.Keys));
            // write downloaded file
            return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
        }

        /// <summary>
        /// Maps each usable script name to a task yielding its local value; names neither
        /// downloadable nor already present are left out, so their claims are skipped.
        /// </summary>
        private Dictionary<string, Task<string>> PrepareDeviceScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>>? downloadFunction)
        {
            Task? downloadFileTask = null;
            // scripts to download
            var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var alreadyExist);
            if (downloadFunction != null && scriptsToDownload.Count > 0)
            {
                Log.Info("Downloading device scripts: " + scriptsToDownload.Keys.ToArrayString());
                downloadFileTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
            }

            var deviceScriptTasks = new Dictionary<string, Task<string>>();
            foreach (var deviceScript in deviceScriptChecksums)
            {
                // script missing or wrong checksum
                if (scriptsToDownload.ContainsKey(deviceScript.Name) && downloadFileTask != null)
                {
                    // NotOnFaulted cancels this continuation if the download or save fails, so the
                    // script run sees a canceled task rather than a value.
                    deviceScriptTasks.Add(deviceScript.Name, downloadFileTask.ContinueWith(task => scriptsToDownload[deviceScript.Name],
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnFaulted,
                        TaskScheduler.Default));
                    continue;
                }

                // script already present
                if (alreadyExist != null && alreadyExist.ContainsKey(deviceScript.Name))
                {
                    deviceScriptTasks.Add(deviceScript.Name, Task.FromResult(alreadyExist[deviceScript.Name]));
                    continue;
                }

                // script failed. do not run.
            }

            return deviceScriptTasks;
        }

        /// <summary>
        /// Passes the token to subscribers synchronously on the calling thread.
        /// </summary>
        private void NotifyOnUntrustedClaimsTokenUpdated(UntrustedClaimsToken? untrustedClaimsToken)
        {
            OnUntrustedClaimsTokenUpdated?.Invoke(untrustedClaimsToken);
        }
    }
}
