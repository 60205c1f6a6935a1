namespace Shared.DeviceNetwork
{
    /// <summary>
    /// Checks the DNS suffix to judge whether the network is trusted.
    /// </summary>
    public interface ITrustedNetworkChecker
    {
        /// <summary>
        /// When `logWhatYouFind` is true, the suffixes found are logged.
        /// </summary>
        bool IsDnsSuffixSet(string dnsSuffix, bool logWhatYouFind);
    }
}
