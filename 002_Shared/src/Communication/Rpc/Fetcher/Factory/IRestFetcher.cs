using System;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public interface IRestFetcher : IDisposable
    {
        /// <summary>
        /// `extraTimeout` is added to the default timeout; the return type must have a
        /// parameterless constructor.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers, int extraTimeout = 0) where TReturnType : new();
    }
}
