using System;
using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
    public class PipeClientFactory : ITextCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly int _connectTimeout;

        public PipeClientFactory(string pipeName, int connectTimeout)
        {
            _pipeName = pipeName;
            // The argument is in seconds; Connect expects milliseconds, so 5 becomes 5000.
            _connectTimeout = connectTimeout * 1000;
        }

        public ITextMessageCommunication Create()
        {
            // "." targets a pipe on the local machine; Asynchronous lets the async reads and
            // writes complete without blocking a thread.
            var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                var pipeCommunication = new PipeCommunication(new PipeClientCommunication(client), "pipeCommunication");
                client.Connect(_connectTimeout);
                return new TextLineStreamToMessageCommunication(pipeCommunication);
            }
            catch (Exception e)
            {
                Log.Debug($"Failed to create PipeClient with reason: '{e.Message}'.");
                client.Dispose();
                throw;
            }
        }
    }
}
