using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Pairs a request's value with an optional exception. When Exception is set, readers treat it
    /// as the outcome instead of Result.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public readonly Exception? Exception;
        public readonly T Result;

        public AsyncRequestResult(T result, Exception? exception)
        {
            Result = result;
            Exception = exception;
        }
    }
}
