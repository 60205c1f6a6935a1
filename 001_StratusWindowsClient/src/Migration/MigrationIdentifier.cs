namespace Stratus.WindowsClient.Migration
{
    /// <summary>
    /// Migration ids rise in the order the migrations run; the last one run is stored in the settings.
    /// </summary>
    public static class MigrationIdentifier
    {
        public const int MigrationLegacy = 0;
        public const int Migration20210621 = 2;
    }
}
