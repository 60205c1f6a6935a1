using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Creates the named-pipe server of a service; only the accounts the access rules allow can
    /// connect.
    /// </summary>
    public class PipeServerFactory : IServiceServerCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _rules;
        private readonly string _debugName;

        /// <summary>
        /// Full control for the local administrators (the service itself runs as SYSTEM, which is
        /// one), so no other user can open the pipe.
        /// </summary>
        public static PipeAccessRule AdminAccessRule =>
            new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow);

        public PipeServerFactory(string pipeName, List<PipeAccessRule> rules, string debugName)
        {
            _pipeName = pipeName;
            _rules = rules;
            _debugName = debugName;
        }

        /// <summary>
        /// The working directory is not used: a pipe lives in the pipe namespace, not in a folder.
        /// </summary>
        public ICommunicationServer Create(string workingDirectory = null, bool start = true)
        {
            var server = new PipeServer(_pipeName, _rules, _debugName);
            if (start)
            {
                server.Start();
            }
            return server;
        }
    }
}
