using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Windows.Shared.Pipe
{
    public class PipeServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _pipeName;
        private readonly bool _quitOnConnectionLost;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;

        public PipeServiceListenerFactory(string pipeName, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
        {
            _pipeName = pipeName;
            _quitOnConnectionLost = quitOnConnectionLost;
            _empowerLiveAppFactory = empowerLiveAppFactory;
        }

        public IServiceListener CreateServiceListener()
        {
            return new PipeServiceListener(_empowerLiveAppFactory, _pipeName, _quitOnConnectionLost, _pipeName);
        }
    }
}
