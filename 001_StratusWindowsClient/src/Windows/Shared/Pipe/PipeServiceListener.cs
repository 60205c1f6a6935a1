using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Serves the UI on a named pipe: each client is handed to the live app handler as a line-based
    /// connection. The first connection is the main one.
    /// </summary>
    public class PipeServiceListener : LocalServiceListener, IPipeStreamTransceiver
    {
        public event Action<PipeCommunication> OnPipeStreamOpen;

        /// <summary>
        /// With isSso the service hosts the pipe for a user session, so the pipe grants access to
        /// allowedUser ("DOMAIN\name"), besides the system account.
        /// </summary>
        public PipeServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string pipeName, bool quitOnConnectionLost, string debugName, bool isSso = false, string allowedUser = null)
            : this(new PipeServer(pipeName, isSso ? SsoAccessRules(allowedUser) : null, debugName), new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost))
        {
        }

        private PipeServiceListener(PipeServer pipeServer, LiveAppHandler liveAppHandler) : base(pipeServer, liveAppHandler)
        {
            pipeServer.OnConnectionOpen += communication => OnPipeStreamOpen?.Invoke((PipeCommunication)communication);
        }

        private static List<PipeAccessRule> SsoAccessRules(string allowedUser)
        {
            var rules = new List<PipeAccessRule>
            {
                new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow)
            };
            if (allowedUser != null)
            {
                rules.Add(new PipeAccessRule(allowedUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            return rules;
        }
    }
}
