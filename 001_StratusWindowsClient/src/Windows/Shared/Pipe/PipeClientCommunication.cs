using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Wraps an already created client pipe stream and passes reads and writes straight through;
    /// this object owns the stream and disposes it.
    /// </summary>
    public class PipeClientCommunication : IPipeStream
    {
        private readonly NamedPipeClientStream _clientStream;

        public PipeClientCommunication(NamedPipeClientStream clientStream)
        {
            _clientStream = clientStream;
        }

        /// <inheritdoc cref="IDisposable"/>
        public void Dispose()
        {
            _clientStream.Dispose();
            // Close after Dispose adds nothing further, since the stream is already released.
            _clientStream.Close();
        }

        /// <inheritdoc />
        public void Write(byte[] data, int offset, int length) => _clientStream.Write(data, offset, length);

        /// <inheritdoc />
        public async Task WriteAsync(byte [] data, int offset, int length) =>
            await _clientStream.WriteAsync(data, offset, length);

        /// <inheritdoc />
        public int Read(byte[] buffer, int offset, int length) => _clientStream.Read(buffer, offset, length);

        /// <inheritdoc />
        public async Task<int> ReadAsync(byte [] buffer, int offset, int length) =>
            await _clientStream.ReadAsync(buffer, offset, length);

        /// <summary>
        /// A client cannot impersonate the pipe server's peer, so any call always throws.
        /// </summary>
        public void Impersonate(ImpersonateScope scope)
        {
            throw new NotSupportedException("Client stream does not support impersonate");
        }
    }
}
