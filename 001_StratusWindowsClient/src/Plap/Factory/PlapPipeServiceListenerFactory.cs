using System;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.Plap.Configuration;
using Windows.Shared.Pipe;

namespace Stratus.WindowsClient.Plap.Factory
{
    /// <summary>
    /// Factory for creating and setting up listening for pipe communication.
    /// </summary>
    public class PlapPipeServiceListenerFactory : IServiceListenerFactory
    {
        /// <summary>
        /// These values are passed unchanged to every listener created.
        /// </summary>
        private readonly bool                        _quitOnConnectionLost;
        private readonly EmpowerLiveAppFactory       _empowerLiveAppFactory;
        private readonly PlapUntrustedClaimsHandler  _untrustedClaimsHandler;
        private readonly string                      _debugName;

        public PlapPipeServiceListenerFactory(bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory,
            PlapUntrustedClaimsHandler untrustedClaimsHandler,
            string debugName = "plapPipeServiceListener")
        {
            _quitOnConnectionLost      = quitOnConnectionLost;
            _empowerLiveAppFactory     = empowerLiveAppFactory;
            _untrustedClaimsHandler    = untrustedClaimsHandler;
            _debugName                 = debugName;
        }

        /// <summary>
        /// Restarting the pipe is not supported in SSO mode.
        /// </summary>
        public IServiceListener CreateServiceListener()
        {
            // Without a user and pipe name no listener can be built, so this always throws.
            throw new NotSupportedException("Restart of pipe not supported in SSO mode");
        }

        public IServiceListener CreateServiceListener(string allowedUser, string pipeName)
        {
            var pipeServiceListener = new PipeServiceListener(_empowerLiveAppFactory, pipeName, _quitOnConnectionLost, _debugName, isSso:true, allowedUser: allowedUser);
            // Registered so that opening this pipe triggers a device claims update in the user's
            // context.
            _untrustedClaimsHandler.AddStreamListener(pipeServiceListener);
            return pipeServiceListener;
        }
    }
}
