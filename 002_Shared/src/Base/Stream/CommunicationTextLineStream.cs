using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Stream where each read returns one message followed by a newline, and each write sends its
    /// bytes as a single message.
    /// </summary>
    public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable
    {
        private readonly ITextMessageCommunication _textCommunication;
        private readonly string _debugName;
        private byte[] _readBuffer = new byte[0];

        public CommunicationTextLineStream(ITextMessageCommunication textCommunication, string debugName = "stream")
        {
            _textCommunication = textCommunication;
            this._debugName = debugName;
        }

        /// <summary>
        /// Closing also disposes the underlying channel.
        /// </summary>
        public override void Close()
        {
            IsDisposed = true;
            _textCommunication.Dispose();
            base.Close();
        }

        public override bool CanRead { get; } = true;
        public override bool CanSeek { get; }
        public override bool CanWrite { get; } = true;

        /// <summary>
        /// The stream cannot seek or report a size; once disposed it throws ObjectDisposedException
        /// instead.
        /// </summary>
        public override long Length => throw ThrowDisposedOr(new NotSupportedException());

        public override long Position
        {
            get => throw ThrowDisposedOr(new NotSupportedException());
            set => throw ThrowDisposedOr(new NotSupportedException());
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A new message is read only after the leftover bytes from the last one have been used
            // up.
            if (_readBuffer.Length == 0)
            {
                ReceiveMessage(_textCommunication.ReadMessage());
            }
            return TransformMessage(buffer, offset, count);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (_readBuffer.Length == 0)
            {
                ReceiveMessage(await _textCommunication.ReadMessageAsync());
            }
            return TransformMessage(buffer, offset, count);
        }

        private void ReceiveMessage(string message)
        {
            Log.Trace($"{_debugName} received '{message}'");
            _readBuffer = Encoding.UTF8.GetBytes(message + "\n");
        }

        private int TransformMessage(byte[] buffer, int offset, int count)
        {
            // The first count bytes go to the caller's buffer at its offset; the rest are kept as
            // bytes for the next read, so a character split between two reads stays whole.
            var length = Math.Min(count, _readBuffer.Length);
            Array.Copy(_readBuffer, 0, buffer, offset, length);
            var remainingBuffer = new byte[_readBuffer.Length - length];
            Array.Copy(_readBuffer, length, remainingBuffer, 0, remainingBuffer.Length);
            _readBuffer = remainingBuffer;
            return length;
        }

        /// <summary>
        /// Each write becomes one message, so a caller that splits a line over several writes sends
        /// several messages.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var message = Encoding.UTF8.GetString(buffer, offset, count);
            Log.Trace($"{_debugName} writing '{message}'");
            _textCommunication.SendMessage(message);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var message = Encoding.UTF8.GetString(buffer, offset, count);
            Log.Trace($"{_debugName} writing '{message}'");
            await _textCommunication.SendMessageAsync(message);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        public override void SetLength(long value)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        public bool IsDisposed { get; private set; }

        private Exception ThrowDisposedOr(Exception ex)
        {
            // Throws ObjectDisposedException if the stream is closed; otherwise the given
            // exception is thrown.
            Verify.NotDisposed(this);
            throw ex;
        }
    }
}
