using System;
using System.Collections.Generic;

namespace Shared.Http.Header
{
    /// <summary>
    /// HTTP headers by name; names match whatever their case.
    /// </summary>
    public class HttpHeaderDictionary : Dictionary<string, string>
    {
        public HttpHeaderDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
