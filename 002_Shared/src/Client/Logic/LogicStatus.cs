using System;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Working or idle state of the logic; serializable.
    /// </summary>
    [Serializable]
    public enum LogicStatus
    {
        Working,
        Idle
    }
}
