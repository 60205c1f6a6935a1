namespace Stratus.WindowsClient.WindowsShared.Debug
{
    /// <summary>
    /// Typed logic for build time constants
    /// </summary>
    public class BuildConstants
    {
        /// <summary>
        /// These are constants, so branches that test them are removed at compile time. Changing a
        /// value needs a rebuild of every assembly that uses it.
        /// </summary>
        public const bool IsDebug = false;
        public const bool IsRelease = false;
        public const bool IsProxy = true;
        public const bool IsPlap = false;
        public const bool NoCertVerify = false;
    }
}
