/*
 * Tells whether a ByteOrder value matches the running machine's own byte order.
 */
using System;

namespace Shared.Websocket.ByteExtensions
{
    internal static class ByteOrderExtensions
    {
        public static bool IsHostOrder(this ByteOrder order)
            => BitConverter.IsLittleEndian == (order == ByteOrder.LittleEndian);
    }
}
