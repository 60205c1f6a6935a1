using Shared.Client.Logic.Components.Controller.Types;
using Shared.Http;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    /// <summary>
    /// Hands out fetchers for one controller endpoint; each fetcher opens its own connection per
    /// request, so several can be used at the same time.
    /// </summary>
    public class MultiFetcherEndpoint
    {
        private readonly int _connectionTimeout;

        /// <summary>
        /// connectionTimeout is in seconds.
        /// </summary>
        public MultiFetcherEndpoint(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
        }

        /// <summary>
        /// A null caCertificate gives a fetcher that takes any server certificate, which is only
        /// meant for fetching the CA itself. overrideSrcIp is the source address for an SPA knock;
        /// this fetcher sends none, so it does not use it.
        /// </summary>
        public RestFetcher GetFetcher(ControllerUrl controllerUrl, string overrideSrcIp, string caCertificate, HttpAcceptHeader headers)
        {
            return new RestFetcher(controllerUrl.Url, caCertificate, headers, _connectionTimeout);
        }
    }
}
