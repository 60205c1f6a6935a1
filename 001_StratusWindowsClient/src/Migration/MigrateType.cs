namespace Stratus.WindowsClient.Migration {
    /// <summary>
    /// Chooses which migration set to run: the per-user application one or the system one.
    /// </summary>
    public enum MigrateType {
        Application,
        System
    }
}
