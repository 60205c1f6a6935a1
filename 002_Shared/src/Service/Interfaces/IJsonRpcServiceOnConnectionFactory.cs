namespace Shared.Service.Interfaces
{
    public interface IJsonRpcServiceOnConnectionFactory
    {
        object CreateService();
    }
}
