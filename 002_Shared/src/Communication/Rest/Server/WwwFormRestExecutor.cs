using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;

namespace Shared.Communication.Rest.Server
{
    /// <summary>
    /// Turns a request into the contract the service names for its path: the query parameters and
    /// the fields of an application/x-www-form-urlencoded body, by their data member names. The
    /// service's result is the HTML page sent back.
    /// </summary>
    public class WwwFormRestExecutor : IHttpExecutor
    {
        private readonly IRestServerService _service;

        public WwwFormRestExecutor(IRestServerService service)
        {
            _service = service;
        }

        public HttpResponse Execute(HttpRequest request)
        {
            Type contractType = _service.PathToType(request.Uri);
            if (contractType == null)
            {
                return new HttpResponse(404);
            }

            var fields = new JObject();
            foreach (var parameter in request.Uri.Query)
            {
                fields[parameter.Key] = parameter.Value;
            }

            if (request.Headers.TryGetValue("Content-Type", out var contentType) &&
                contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var field in HttpUri.ParseForm(Encoding.UTF8.GetString(request.Body)))
                {
                    fields[field.Key] = field.Value;
                }
            }

            var result = _service.Execute(request.Uri.Path, fields.ToObject(contractType), request.Headers);
            return new HttpResponse(200, result?.ToString(), "text/html; charset=utf-8");
        }
    }
}
