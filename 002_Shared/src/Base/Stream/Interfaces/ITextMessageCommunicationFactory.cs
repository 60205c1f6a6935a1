namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Creates a message channel for the given id.
    /// </summary>
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication CreateTextMessageCommunication(string id);
    }
}
