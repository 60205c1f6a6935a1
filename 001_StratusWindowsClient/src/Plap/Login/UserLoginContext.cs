using System;
using System.Threading;
using System.Threading.Tasks;
using Stratus.WindowsClient.Plap.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Windows.Shared.UserSessionInfo;
using Windows.Shared.Utils;

namespace Stratus.WindowsClient.Plap.Login
{
    /// <summary>
    /// Per-user context at logon: waits for Windows to be ready, then opens a named pipe listener
    /// and starts the UI in the current user's context.
    /// </summary>
    public class UserLoginContext : IDisposable
    {
        /// <summary>
        /// The {0} is replaced with the per-context GUID, so the UI connects to the matching pipe.
        /// </summary>
        private const string UiParams = " --plap --pipeArgs=\"{0}\"";
        private const string ServiceParams = " utility -w";
        
        private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
        private readonly string _uiPath;
        private readonly string _uiUuid;
        private readonly string _servicePath;
        private readonly WindowsUser _user;
        
        private readonly CancellationTokenSource _clientCancellationToken = new CancellationTokenSource();
        private IServiceListener _serviceListener;
        private ProcessExtensions.ProcessInformation? _process;
        
        public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath, string servicePath, WindowsUser user)
        {
            _serviceListenerFactory = serviceListenerFactory;
            _uiPath = uiPath;
            _servicePath = servicePath;
            _user = user;
            // A new GUID per context keeps the pipe names of separate logons apart.
            _uiUuid = Guid.NewGuid().ToString();
        }
        
        /// <summary>
        /// The token is cancelled first, and each teardown step is caught on its own so a listener
        /// failure still lets the UI process be terminated.
        /// </summary>
        public void Dispose()
        {
            _clientCancellationToken.Cancel();
            try
            {
                _serviceListener?.Dispose();
            }
            catch (Exception e)
            {
                Log.Trace($"Service listener threw error '{e.Message}'");
            }

            try
            {
                TerminateProcess(_process);
            }
            catch (Exception e)
            {
                Log.Trace($"Failed to terminate process '{e.Message}'");
            }
        }
        
        private void TerminateProcess(ProcessExtensions.ProcessInformation? processHandle)
        {
            if (!_process.HasValue)
            {
                return;
            }
            Log.Info("Terminating EvsaTix process");
            ProcessExtensions.TerminateProcess(processHandle);
        }
        
        /// <summary>
        /// Runs the two steps in order and returns false on an exception or when the client fails
        /// to start; the bool result of the first step is not checked.
        /// </summary>
        public async Task<bool> RunAsync() 
        {
            try
            { 
                await Task.Run(WaitForWindows, _clientCancellationToken.Token);
            }
            catch (Exception e)
            {
                Log.Error($"Error occurred when waiting for tray '{e.Message}'");
                return false;
            }
            try
            {         
                if (!await Task.Run(StartClient, _clientCancellationToken.Token))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error occurred when starting client process '{e.Message}'");
                return false;
            }
            return true;
        }
        
        private bool WaitForWindows()
        {
            try
            {
                Log.Info($"Waiting for Windows to boot '{_servicePath}'");
                var processInformation = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, ServiceParams, null, false);
                // Waits up to 60000 ms (one minute) for the utility process to exit.
                ProcessExtensions.WaitForProcess(processInformation, 60000);
            }
            catch (Exception e)
            {
                Log.Error($"Waiting for Windows failed with '{e.Message}'");
                return false;
            }
            return true;
        }
        
        private bool StartClient()
        {
            // Pipe name for example "evsatix.plap.ui.<guid>", the same GUID that is passed to the
            // UI.
            var pipeName = $"evsatix.plap.ui.{_uiUuid}";
            Log.Debug($"Start listener using pipe '{pipeName}'");
            // A listener left from an earlier call is disposed before it is replaced.
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user), pipeName);
            _serviceListener.Start();
            
            Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");
            try
            {
                var uiParams = string.Format(UiParams, _uiUuid);
                Log.Debug($"Process UI params '{uiParams}'");
                _process = ProcessExtensions.StartProcessAsCurrentUser(_uiPath, uiParams, null, true);
                if (!_process.HasValue)
                {
                    Log.Error("Invalid process handle returned when starting UI for PLAP");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Could not start process '{e.Message}'");
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds "DOMAIN\name" for the listener.
        /// </summary>
        private static string CreateUserId(WindowsUser user)
        {
            return user.Domain + "\\" + user.Name;
        }
    }
}
