namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        /// <summary>
        /// The platform's answer to whether the client should keep running.
        /// </summary>
        bool ShouldIBeRunning { get; }
        bool Pause { set; }
        void ClearCookies();
    }
}
