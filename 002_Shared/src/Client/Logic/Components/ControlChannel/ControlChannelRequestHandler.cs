using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Threading;
using AsyncRequestResult = Shared.Client.Logic.Components.ControlChannel.Types.AsyncRequestResult<bool>;

#nullable enable

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Collects the outcome of a request made over the control channel. One result is held at a
    /// time, and _requestLock guards it.
    /// </summary>
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private AsyncRequestResult? _result;
        private readonly object _requestLock = new object();
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        /// <summary>
        /// The returned callback is handed to the requester, which reports its result through it.
        /// </summary>
        public Action<AsyncRequestResult, string> CreateRequest()
        {
            return CollectResult;
        }

        /// <summary>
        /// Stores the latest result, overwriting any result not yet read, and then signals
        /// _waitForResult. This runs under the lock, so GetResult never sees a half-written result.
        /// </summary>
        private void CollectResult(AsyncRequestResult requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' " +
                                                     $"with result '{requestResult.Result}' " +
                                                     $"and exception '{requestResult.Exception}'."));

                if (!requestResult.Result)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' " +
                                                         $"failed with exception '{requestResult.Exception}'."));
                }

                // A new instance is stored, so the caller's object is not kept here.
                _result = new AsyncRequestResult(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Returns the collected result and clears it, so each result is read at most once. If an
        /// exception was recorded, it is rethrown here instead of returning a value. Call this only
        /// after ResultCollected returned true.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                AsyncRequestResult requestResult = _result!;
                _result = null;

                // The exception has already been logged in CollectResult().
                if (requestResult.Exception != null) throw requestResult.Exception;

                return requestResult.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }
    }

}
