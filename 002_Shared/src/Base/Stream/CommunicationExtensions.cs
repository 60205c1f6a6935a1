using System.IO;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    /// <summary>
    /// Wraps a text message channel as a byte stream that works one line at a time.
    /// </summary>
    public static class CommunicationExtensions
    {
        public static System.IO.Stream AsStream(this ITextMessageCommunication communication)
        {
            return new CommunicationTextLineStream(communication);
        }

        public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName)
        {
            return new CommunicationTextLineStream(communication, debugName);
        }
    }
}
