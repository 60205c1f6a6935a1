namespace Shared.Websocket
{
    /// <summary>
    /// Values are the 4-bit opcodes of the websocket frame header; 0x08 and above are control
    /// frames.
    /// </summary>
    public enum WebsocketOpcode : byte
    {
        Continuation = 0x00,
        Text = 0x01,
        Binary = 0x02,
        Close = 0x08,
        Ping = 0x09,
        Pong = 0x0A
    }
}
