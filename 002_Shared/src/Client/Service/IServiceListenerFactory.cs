namespace Shared.Client.Service
{
    /// <summary>
    /// Creates service listeners.
    /// </summary>
    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
