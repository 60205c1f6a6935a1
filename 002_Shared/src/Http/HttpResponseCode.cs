namespace Shared.Http
{
    public static class HttpResponseCode
    {
        /// <summary>
        /// 400, 401 and 403 mean the server refused what the user entered; any other status is a
        /// fault of the server or of the request itself.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode == 400 || statusCode == 401 || statusCode == 403;
        }
    }
}
