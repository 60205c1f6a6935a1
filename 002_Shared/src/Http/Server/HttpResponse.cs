using System.Text;

namespace Shared.Http.Server
{
    public class HttpResponse
    {
        public int StatusCode { get; }
        public string ContentType { get; }
        public string Body { get; }

        public HttpResponse(int statusCode, string body = "", string contentType = "text/plain; charset=utf-8")
        {
            StatusCode = statusCode;
            Body = body ?? "";
            ContentType = contentType;
        }

        /// <summary>
        /// The whole response as sent; the connection is closed after it.
        /// </summary>
        public byte[] ToBytes()
        {
            var body = Encoding.UTF8.GetBytes(Body);
            var header = $"HTTP/1.1 {StatusCode} {(StatusCode < 400 ? "OK" : "Error")}\r\n" +
                         $"Content-Type: {ContentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            var bytes = new byte[headerBytes.Length + body.Length];
            headerBytes.CopyTo(bytes, 0);
            body.CopyTo(bytes, headerBytes.Length);
            return bytes;
        }
    }
}
