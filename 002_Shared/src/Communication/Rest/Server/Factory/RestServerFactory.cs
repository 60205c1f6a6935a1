using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        /// <summary>
        /// The server is not started yet; port 0 lets the system choose one.
        /// </summary>
        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service)
        {
            return new HttpServer(port, new WwwFormRestExecutor(service));
        }
    }
}
