namespace Shared.Http.Server
{
    /// <summary>
    /// The server-side request reader has no chunked state, so it only reads a request body whose
    /// size is known from the header.
    /// </summary>
    public enum HttpRequestReaderState
    {
        WaitingForHeader,
        WaitingForPayload
    }
}
