using System.IO.Pipes;
using System.Threading.Tasks;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// The server end of a connected pipe; this object owns the stream and disposes it.
    /// </summary>
    public class PipeServerCommunication : IPipeStream
    {
        private readonly NamedPipeServerStream _serverStream;

        public PipeServerCommunication(NamedPipeServerStream serverStream)
        {
            _serverStream = serverStream;
        }

        public void Dispose() => _serverStream.Dispose();

        public void Write(byte[] data, int offset, int length) => _serverStream.Write(data, offset, length);

        public Task WriteAsync(byte[] data, int offset, int length) => _serverStream.WriteAsync(data, offset, length);

        public int Read(byte[] buffer, int offset, int length) => _serverStream.Read(buffer, offset, length);

        public Task<int> ReadAsync(byte[] buffer, int offset, int length) => _serverStream.ReadAsync(buffer, offset, length);

        public void Impersonate(ImpersonateScope scope) => _serverStream.RunAsClient(scope.Run);
    }
}
