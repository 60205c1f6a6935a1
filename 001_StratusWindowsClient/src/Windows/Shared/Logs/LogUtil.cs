using System;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using LogLevel = global::Shared.Debug.LogLevel;

namespace Windows.Shared.Logs
{
    public static class LogUtil
    {
        /// <summary>
        /// True only when the machine-wide registry value holds a level name, such as "Debug".
        /// </summary>
        public static bool ReadLogLevelRegistry(out LogLevel level)
        {
            var value = RegistryManager.ReadRegValue(RegistryQueries.RegistryLogLevel);
            return Enum.TryParse(value, true, out level) && Enum.IsDefined(typeof(LogLevel), level);
        }
    }
}
