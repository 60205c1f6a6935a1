using System;

namespace Stratus.WindowsClient.WindowsShared.Exceptions
{
    public class ApplicationFailureException : Exception
    {
        /// <summary>
        /// This is the process exit code carried with the failure message.
        /// </summary>
        public int ExitCode { get; }

        public ApplicationFailureException(string message, int exitCode) : base(message)
        {
            ExitCode = exitCode;
        }
    }
}
