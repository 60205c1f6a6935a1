namespace Shared.Websocket.ByteExtensions
{
    /// <summary>
    /// Order used when turning integers into bytes; websocket frame lengths are sent big-endian on
    /// the wire.
    /// </summary>
    internal enum ByteOrder : byte
    {
        /// <summary>
        ///     Least signigifican byte first
        /// </summary>
        LittleEndian = 0x00,

        /// <summary>
        ///     Most significant Byte first
        /// </summary>
        BigEndian = 0x01
    }
}
