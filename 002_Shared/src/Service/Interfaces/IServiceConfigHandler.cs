namespace Shared.Service.Interfaces
{
    public interface IServiceConfigHandler
    {
        bool Suspended { get; }

        void Reload();
    }
}
