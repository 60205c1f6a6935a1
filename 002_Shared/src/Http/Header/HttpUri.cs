using System;
using System.Collections.Generic;

namespace Shared.Http.Header
{
    /// <summary>
    /// The request target of an HTTP request: the path and the decoded query parameters.
    /// </summary>
    public class HttpUri
    {
        public string Path { get; }
        public Dictionary<string, string> Query { get; }

        public HttpUri(string target)
        {
            var queryStart = target.IndexOf('?');
            Path = Uri.UnescapeDataString(queryStart < 0 ? target : target.Substring(0, queryStart));
            Query = queryStart < 0 ? new Dictionary<string, string>() : ParseForm(target.Substring(queryStart + 1));
        }

        /// <summary>
        /// Decodes "a=1&amp;b=x+y" (query strings and www-form bodies); a repeated name keeps its last value.
        /// </summary>
        public static Dictionary<string, string> ParseForm(string form)
        {
            var fields = new Dictionary<string, string>();
            foreach (var pair in form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? "" : pair.Substring(separator + 1);
                fields[Decode(name)] = Decode(value);
            }

            return fields;
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        public override string ToString() => Path;
    }
}
