namespace Shared.Service
{
    /// <summary>
    /// Pairs an error kind with a message; the new() constraint allows a default kind to be
    /// created.
    /// </summary>
    public class ServiceError<TErrorEnum>
        where TErrorEnum: new()
    {
        public TErrorEnum ErrorType { get; }
        public string ErrorMessage { get; }

        public ServiceError(TErrorEnum errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }
    }
}
