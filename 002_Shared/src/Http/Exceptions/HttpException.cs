using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A response whose status is not a success; Body holds the response text as received.
    /// </summary>
    public class HttpException : Exception
    {
        public const int LicenseLimitStatusCode = 402;

        public int StatusCode { get; }
        public string Body { get; }

        public HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public static HttpException FromStatus(int statusCode, string message, string body)
        {
            switch (statusCode)
            {
                case 303: return new HttpSeeOtherException(message, body);
                case 401: return new HttpUnauthorizedException(message, body);
                case LicenseLimitStatusCode: return new HttpLicenseException(message, body);
                case 404: return new HttpNotFoundException(message, body);
                case 406: return new HttpNotAcceptableException(message, body);
                case 412: return new HttpPreconditionFailedException(message, body);
                case 500: return new HttpInternalServerError(message, body);
                default: return new HttpException(statusCode, message, body);
            }
        }
    }

    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string message, string body) : base(303, message, body) { }
    }

    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body) : base(401, message, body) { }
    }

    /// <summary>
    /// The user license limit of the controller has been reached.
    /// </summary>
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(LicenseLimitStatusCode, message, body) { }
    }

    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) : base(404, message, body) { }
    }

    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : base(406, message, body) { }
    }

    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(412, message, body) { }
    }

    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body) : base(500, message, body) { }
    }
}
