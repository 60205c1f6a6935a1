using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// The connection logic for one gateway; it is driven by periodic Process calls and must be
    /// disposed.
    /// </summary>
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }
        /// <summary>
        /// True when the gateway state needs to be refreshed.
        /// </summary>
        bool NeedsUpdate { get; }
        string GatewayName { get; }
        void Process(Time currentTime);
        /// <summary>
        /// Extends the current timeout by the given amount.
        /// </summary>
        void AddTimeoutBuffer(int timeout);
        void ChangeTimeoutBehavior(Timeout.Behavior behavior);
        /// <summary>
        /// Drops the current connection and connects again.
        /// </summary>
        void ForceReconnect();
    }
}
