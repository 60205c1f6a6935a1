namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Handle for a control channel request that is still in flight.
    /// </summary>
    public interface IControlChannelRequestHandler
    {
        /// <summary>
        /// Returns the outcome of the request.
        /// </summary>
        bool GetResult();
        /// <summary>
        /// Reports whether the result has already been collected.
        /// </summary>
        bool ResultCollected();
    }
}
