namespace Shared.Client.App.Interfaces
{
    /// <inheritdoc />
    public class AlwaysOnHeadlessPlatformTools : IPlatformTools
    {
        /// <inheritdoc />
        public bool ShouldIBeRunning => !Pause;

        /// <inheritdoc />
        public bool Pause { get; set; }

        /// <inheritdoc />
        public void ClearCookies() { }
    }
}
