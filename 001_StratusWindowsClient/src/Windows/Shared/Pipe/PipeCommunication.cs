using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Byte transport over a pipe. A closed or broken pipe raises OnDisconnected once and then throws
    /// IOException, so the line reader above it stops.
    /// </summary>
    public class PipeCommunication : ICommunication
    {
        private const int BufferSize = 16384;

        private readonly IPipeStream _stream;
        private readonly string _debugName;
        private bool _disconnected;

        public event Action OnDisconnected;

        public PipeCommunication(IPipeStream stream, string debugName)
        {
            _stream = stream;
            _debugName = debugName;
        }

        /// <summary>
        /// The pipe is connected by whoever created it, so there is nothing to do here.
        /// </summary>
        public void Connect(string ipAddress = null)
        {
        }

        public void Send(byte[] data)
        {
            try
            {
                _stream.Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                throw ConnectionLost(e.Message);
            }
        }

        public async Task SendAsync(byte[] data)
        {
            try
            {
                await _stream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                throw ConnectionLost(e.Message);
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            var buffer = new byte[BufferSize];
            int read;
            try
            {
                read = _stream.Read(buffer, 0, buffer.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                throw ConnectionLost(e.Message);
            }

            return Received(buffer, read);
        }

        public async Task<byte[]> ReadAsync()
        {
            var buffer = new byte[BufferSize];
            int read;
            try
            {
                read = await _stream.ReadAsync(buffer, 0, buffer.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                throw ConnectionLost(e.Message);
            }

            return Received(buffer, read);
        }

        public void Impersonate(ImpersonateScope scope) => _stream.Impersonate(scope);

        public void Dispose()
        {
            _stream.Dispose();
            NotifyDisconnected();
        }

        private byte[] Received(byte[] buffer, int read)
        {
            if (read == 0)
            {
                throw ConnectionLost("end of stream");
            }

            var data = new byte[read];
            Array.Copy(buffer, data, read);
            return data;
        }

        private IOException ConnectionLost(string message)
        {
            Log.Debug($"Pipe [{_debugName}]: connection lost. {message}");
            Dispose();
            return new IOException("Connection lost.");
        }

        private void NotifyDisconnected()
        {
            lock (_stream)
            {
                if (_disconnected)
                {
                    return;
                }

                _disconnected = true;
            }

            OnDisconnected?.Invoke();
        }
    }
}
