using System.Threading;

namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        /// <summary>
        /// Milliseconds a JSON-RPC request may take before it is cancelled.
        /// </summary>
        private const int RequestTimeout = 30000;

        public static CancellationTokenSource GetTimeoutTokenSource()
        {
            return new CancellationTokenSource(RequestTimeout);
        }
    }
}
