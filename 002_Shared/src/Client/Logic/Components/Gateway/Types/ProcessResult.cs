namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// The result of one processing step; Continue means the step should run again.
    /// </summary>
    public enum ProcessResult
    {
        Continue,
        Failed,
        Success,
        Aborted
    }
}
