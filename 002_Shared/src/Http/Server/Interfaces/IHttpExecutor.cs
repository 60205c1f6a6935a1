namespace Shared.Http.Server.Interfaces
{
    /// <summary>
    /// Turns one parsed request into one response, synchronously.
    /// </summary>
    public interface IHttpExecutor
    {
        HttpResponse Execute(HttpRequest request);
    }
}
