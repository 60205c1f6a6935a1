namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Calls from the shared logic into the native UI layer of the platform.
    /// </summary>
    public interface INativeUIBinding
    {
        void UICommunicationOpen();
        void ShowMenu();
        /// <summary>
        /// Passes the status text together with two suspension flags: one for suspended and one for
        /// suspended by policy.
        /// </summary>
        void UpdateStatus(string status, bool suspended, bool suspendedByPolicy);
        bool HasOtpApp();
        /// <summary>
        /// Check this before calling LaunchOtpIntent with the same intent.
        /// </summary>
        bool CanLaunchOtpIntent(string intent);
        void LaunchOtpIntent(string intent);
        void LaunchScannerIntent();

        void HideNavigationBar();
        void ShowNavigationBar(string heading, bool showBackButton, bool showCloseButton, bool disableBackButton);

        void SendLog();
        /// <summary>
        /// Erases the app's local data.
        /// </summary>
        void WipeData();
    }
}
