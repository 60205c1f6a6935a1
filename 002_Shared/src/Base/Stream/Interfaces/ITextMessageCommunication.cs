using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Channel of whole text messages.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        void SendMessage(string message);
        Task SendMessageAsync(string message);
        string ReadMessage();
        Task<string> ReadMessageAsync();
    }
}
