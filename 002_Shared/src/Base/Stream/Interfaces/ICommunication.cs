using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Raw byte transport.
    /// </summary>
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);
        Task SendAsync(byte[] data);
        /// <summary>
        /// The extra timeout is defined by the implementation.
        /// </summary>
        byte[] Read(int extraTimeout = 0);
        Task<byte[]> ReadAsync();
        void Connect(string ipAddress = null);
    }
}
