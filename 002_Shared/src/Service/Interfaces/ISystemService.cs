using System;

namespace Shared.Service.Interfaces
{
    public interface ISystemService : IDisposable
    {
        void StartService(bool blocking = false);
    }
}
