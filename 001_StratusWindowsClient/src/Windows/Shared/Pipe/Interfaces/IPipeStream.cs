using System;
using System.Threading.Tasks;

namespace Windows.Shared.Pipe.Interfaces
{
    /// <summary>
    /// One end of a connected pipe. Read returns 0 once the other end has closed it.
    /// </summary>
    public interface IPipeStream : IDisposable
    {
        void Write(byte[] data, int offset, int length);
        Task WriteAsync(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
        Task<int> ReadAsync(byte[] buffer, int offset, int length);
        void Impersonate(ImpersonateScope scope);
    }
}
