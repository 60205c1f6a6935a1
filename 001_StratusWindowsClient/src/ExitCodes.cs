namespace Stratus.WindowsClient {
    /// <summary>
    /// Exit codes explanation:
    /// 0   -> Success
    /// 99  -> AutoUpdateTrigger
    /// 100 -> Device ID missing.
    /// </summary>
    public static class ExitCodes {
        public const int Success = 0;
        public const int AutoUpdateTrigger = 99;
        public const int DeviceIdMissing = 100;
    }
}
