using System;

namespace Shared.Client.Url
{
    /// <summary>
    /// Carries a technical message for logs plus separate text that can be shown to the user.
    /// </summary>
    public class UrlException : Exception
    {
        public string UserFriendlyError { get; }

        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }
    }
}
