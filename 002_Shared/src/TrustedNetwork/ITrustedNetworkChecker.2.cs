namespace Shared.TrustedNetwork
{
	public interface ITrustedNetworkChecker
	{
		/// <summary>
		/// Returns true when the given suffix is found on the current network; the second flag only
		/// controls logging.
		/// </summary>
		bool IsDnsSuffixSet(string dnsSuffix, bool logWhatYouFind);
	}
}
