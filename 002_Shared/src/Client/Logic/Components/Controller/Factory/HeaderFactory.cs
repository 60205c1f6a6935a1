using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory;

public static class HeaderFactory
{
    /// <summary>
    /// Wraps the versioned media type string in an HttpAcceptHeader.
    /// </summary>
    public static HttpAcceptHeader CreateAcceptHeaderWithApiVersion(int version)
    {
        return new HttpAcceptHeader
        {
            Accept = CreateAcceptHeaderStringWithApiVersion(version)
        };
    }

    /// <summary>
    /// For example, version 4 gives "application/vnd.torlavio.client-v4+json".
    /// </summary>
    public static string CreateAcceptHeaderStringWithApiVersion(int version)
    {
        return $"application/vnd.torlavio.client-v{version}+json";
    }
}
