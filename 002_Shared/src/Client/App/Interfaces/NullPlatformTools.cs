namespace Shared.Client.App.Interfaces
{
    /// <inheritdoc />
    public class NullPlatformTools : IPlatformTools
    {
        /// <inheritdoc />
        public bool ShouldIBeRunning => true;

        /// <inheritdoc />
        public bool Pause { set { } }

        /// <inheritdoc />
        public virtual void ClearCookies() { }
    }
}
