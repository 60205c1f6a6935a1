namespace Shared.Http
{
    /// <summary>
    /// States of the HTTP reader; the chunked-size state lets it read a body whose length arrives
    /// in pieces rather than up front.
    /// </summary>
    public enum HttpReaderState
    {
        WaitingForHeader,
        WaitingForPayload,
        WaitingForChunkedSize
    }
}
