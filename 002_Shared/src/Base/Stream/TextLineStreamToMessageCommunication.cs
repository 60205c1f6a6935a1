using System;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Splits a raw byte channel into newline-terminated text messages.
    /// </summary>
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        private string _textBuffer = string.Empty;
        // Keeps the first bytes of a character that is split between two chunks until the rest
        // arrives.
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void SendMessage(string message)
        {
            // No newline is added, so the caller must add its own terminator.
            var buffer = Encoding.UTF8.GetBytes(message);
            _communication.Send(buffer);
        }

        public async Task SendMessageAsync(string message)
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            await _communication.SendAsync(buffer);
        }

        public string ReadMessage()
        {
            // Reads until a newline arrives; a chunk may hold several messages or part of one.
            while (_textBuffer.IndexOf('\n') == -1)
            {
                _textBuffer += Decode(_communication.Read());
            }
            return MessageFromBuffer();
        }

        public async Task<string> ReadMessageAsync()
        {
            while (_textBuffer.IndexOf('\n') == -1)
            {
                _textBuffer += Decode(await _communication.ReadAsync());
            }
            return MessageFromBuffer();
        }

        private string Decode(byte[] buffer)
        {
            var chars = new char[_decoder.GetCharCount(buffer, 0, buffer.Length)];
            _decoder.GetChars(buffer, 0, buffer.Length, chars, 0);
            return new string(chars);
        }

        private string MessageFromBuffer()
        {
            var idx = _textBuffer.IndexOf('\n');
            var message = _textBuffer.Substring(0, idx);
            // Text after the newline is kept for the next call.
            _textBuffer = _textBuffer.Substring(idx + 1);
            return message;
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
