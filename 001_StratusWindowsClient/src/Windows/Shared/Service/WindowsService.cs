using System.ServiceProcess;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Runs an ISystemService under the service control manager: started on service start,
    /// disposed on stop or shutdown.
    /// </summary>
    public class WindowsService : ServiceBase
    {
        private readonly ISystemService _service;

        public WindowsService(ISystemService service)
        {
            _service = service;
            ServiceName = "Evsatix";
            CanShutdown = true;
        }

        /// <summary>
        /// Blocks until the service is stopped. A service that is a ServiceBase itself (one that also
        /// handles session changes) is run as it is.
        /// </summary>
        public static void Start(ISystemService service)
        {
            Run(service as ServiceBase ?? new WindowsService(service));
        }

        protected override void OnStart(string[] args)
        {
            Log.Info("Windows service starting");
            _service.StartService();
        }

        protected override void OnStop()
        {
            Log.Info("Windows service stopping");
            _service.Dispose();
        }

        protected override void OnShutdown() => OnStop();
    }
}
