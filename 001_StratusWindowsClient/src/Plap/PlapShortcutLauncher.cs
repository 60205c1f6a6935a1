using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Windows.Shared.Utils;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// The service cannot open a shortcut on the user's desktop itself, so it runs the client's
    /// "utility -o" in the console user's session to open it there.
    /// </summary>
    public class PlapShortcutLauncher : IShortcutHandler
    {
        private const int UtilityTimeout = 30000;
        private readonly string _clientPath;

        public event WeblinkActivatedDelegate WeblinkActivated;

        public PlapShortcutLauncher(string clientPath)
        {
            _clientPath = clientPath;
        }

        public bool HandleUrl(string url)
        {
            var process = ProcessExtensions.StartProcessAsCurrentUser(_clientPath, $" utility -o \"{url}\"", null, false);
            if (!process.HasValue)
            {
                Log.Warn($"Shortcut '{url}' could not be opened in the user session");
                return false;
            }

            Task.Run(() => ProcessExtensions.WaitForProcess(process, UtilityTimeout));
            return true;
        }
    }
}
