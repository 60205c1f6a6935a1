using Stratus.WindowsClient.Options;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces {
    /// <summary>
    /// The host calls these in order: SetupLog, migrations, configuration, update check,
    /// requirements, then Start.
    /// </summary>
    public interface IWindowsApplication {
        void SetupLog(LogLevel parsedLogLevel);

        bool UpgradeRequired();
        void PreMigration();
        void PostMigration();

        WindowsLogicConfiguration CreateConfiguration();
        bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic);

        int Start(WindowsLogicConfiguration windowsConfig);
        /// <summary>
        /// The default lets applications with no requirements, such as the utility, skip the check.
        /// </summary>
        int CheckRequirements(WindowsLogicConfiguration configuration) { return ExitCodes.Success; }
    }
}
