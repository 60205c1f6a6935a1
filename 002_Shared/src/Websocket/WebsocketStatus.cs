namespace Shared.Websocket
{
    /// <summary>
    /// Numbered explicitly so stored or exchanged values keep their meaning if the members are
    /// reordered.
    /// </summary>
    public enum WebsocketStatus
    {
        Open = 0,
        Connecting = 1,
        Closed = 2,
    }
}
