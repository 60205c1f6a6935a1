namespace Shared.Http
{
    /// <summary>
    /// The Accept header a fetcher sends with every request.
    /// </summary>
    public class HttpAcceptHeader
    {
        public string Accept { get; set; }
    }
}
