using System;

namespace Windows.Shared.Pipe.Interfaces
{
    /// <summary>
    /// Reports each pipe connection it accepts.
    /// </summary>
    public interface IPipeStreamTransceiver
    {
        event Action<PipeCommunication> OnPipeStreamOpen;
    }
}
