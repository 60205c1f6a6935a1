using System;
using System.IO;
using System.Reflection;

namespace Windows.Shared.Resources
{
    /// <summary>
    /// Folders and files of the client. Per-user data lives under the local application data folder.
    /// </summary>
    public static class ProgramPaths
    {
        private const string Company = "Evsatix";

        private static string LocalDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Company);

        /// <summary>
        /// The installer download folder; the trailing separator makes FileDownloader create it.
        /// </summary>
        public static string TempEvsaTixPath => Path.Combine(Path.GetTempPath(), Company) + Path.DirectorySeparatorChar;

        /// <summary>
        /// The command line the autostart entry runs: the quoted path of this program.
        /// </summary>
        public static string RegistryInstallLocation => $"\"{Assembly.GetEntryAssembly()?.Location}\"";

        public static string GetLogsPath() => Path.Combine(LocalDataPath, "Logs");

        public static string GetScriptsPath() => Path.Combine(LocalDataPath, "Scripts");

        public static string GetLocalProfilePath() => Path.Combine(LocalDataPath, "profiles.dat");

        public static string GetRefreshTokensPath() => Path.Combine(LocalDataPath, "tokens.dat");

        /// <summary>
        /// The machine-wide data folder of the services.
        /// </summary>
        public static string GetProgramDataPath(string company) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company);
    }
}
