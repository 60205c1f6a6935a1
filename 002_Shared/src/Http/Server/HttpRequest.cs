using Shared.Http.Header;

namespace Shared.Http.Server
{
    public class HttpRequest
    {
        public HttpMethod Method { get; }
        public HttpUri Uri { get; }
        public HttpHeaderDictionary Headers { get; }
        public byte[] Body { get; }

        public HttpRequest(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers, byte[] body)
        {
            Method = method;
            Uri = uri;
            Headers = headers;
            Body = body;
        }
    }
}
