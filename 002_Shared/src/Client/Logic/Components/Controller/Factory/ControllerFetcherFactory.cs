namespace Shared.Client.Logic.Components.Controller.Factory;

using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;

public class ControllerFetcherFactory
{
    /// <summary>
    /// Must match the only version CreateControllerFetcher accepts below.
    /// </summary>
    public const int SupportedApi = 4;

    /// <summary>
    /// The Accept header carries apiVersion, so the controller sees the requested version before
    /// the client checks it.
    /// </summary>
    public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string overrideSrcIp, string caCertificate, int connectionTimeout)
    {
        var headers = HeaderFactory.CreateAcceptHeaderWithApiVersion(apiVersion);
        var fetcher = new MultiFetcherEndpoint(connectionTimeout).GetFetcher(controllerUrl, overrideSrcIp, caCertificate, headers);
        // Connect runs before the version check, so an unsupported version still opens the
        // connection and only then throws.
        fetcher.Connect();

        // Only version 4 is accepted; any other value logs a warning and throws
        // ApiVersionIncompatibleException with no inner exception.
        if (apiVersion == SupportedApi)
        {
            return new ControllerFetcher(fetcher);
        }

        Log.Warn($"No compatible controller API for '{apiVersion}'");
        throw new ApiVersionIncompatibleException(DisplayMessages.ApiIncompatibleError, null);
    }
}
