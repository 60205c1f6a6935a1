using System;

namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// Raised with each newly connected client.
    /// </summary>
    public delegate void ConnectionOpenDelegate(ICommunication client);

    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }
}
