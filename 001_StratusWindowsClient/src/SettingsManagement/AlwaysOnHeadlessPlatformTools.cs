using Shared.Client.App.Interfaces;

namespace Stratus.WindowsClient.SettingsManagement
{
    public class AlwaysOnHeadlessPlatformTools : IPlatformTools
    {
        /// <summary>
        /// Runs until Pause is set, so the headless tool has no other stop condition.
        /// </summary>
        public bool ShouldIBeRunning => !Pause;

        public void ClearCookies()
        {
            // noop
        }

        public bool Pause { get; set; } = false;
    }
}
