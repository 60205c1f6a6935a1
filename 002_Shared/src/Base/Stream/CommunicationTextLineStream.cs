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
            string message;
            var encoding = new UTF8Encoding();
            // A new message is read only after the leftover bytes from the last one have been used
            // up.
            if (_readBuffer.Length == 0)
            {
                message = _textCommunication.ReadMessage() + "\n";
            }
            else
            {
                // Bytes left over from the previous message are decoded again here. A split
                // multi-byte character would not decode correctly.
                message = encoding.GetString(_readBuffer);
            }
            return TransformMessage(buffer, count, message, encoding);
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var encoding = new UTF8Encoding();
            string message;
            if (_readBuffer.Length == 0)
            {
                message = await _textCommunication.ReadMessageAsync() +"\n";
            }
            else
            {
                message = encoding.GetString(_readBuffer);
            }
            return TransformMessage(buffer, count, message, encoding);
        }

        private int TransformMessage(byte[] buffer, int count, string message, UTF8Encoding encoding)
        {
            Log.Trace($"{_debugName} received '{message}'");
            var bufferLength = buffer.Length;
            // The cheap worst-case estimate is tried first, and an exact byte count is computed
            // only if that estimate does not fit.
            if (encoding.GetMaxByteCount(message.Length) <= bufferLength || encoding.GetByteCount(message) <= bufferLength)
            {
                _readBuffer = new byte[0];
                // The offset is ignored. Bytes always start at index 0, and a whole message is
                // copied as long as it fits the buffer length, whatever count is.
                return encoding.GetBytes(message, 0, message.Length, buffer, 0);
            }

            var fullMessageBuffer = encoding.GetBytes(message);
            // The first count bytes are copied and the rest are kept for the next read.
            Array.Copy(fullMessageBuffer, buffer, count);
            var remaining = fullMessageBuffer.Length - count;
            var remainingBuffer = new byte[remaining];
            Array.Copy(fullMessageBuffer, count, remainingBuffer, 0, remaining);
            _readBuffer = remainingBuffer;
            Array.Copy(fullMessageBuffer, buffer, count);
            return count;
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
