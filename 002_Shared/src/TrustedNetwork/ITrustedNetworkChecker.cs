using System.Net.NetworkInformation;
using Shared.Debug;

namespace Shared.TrustedNetwork
{
    /// <summary>
    /// Verify what network the Operating System thinks we're at.
    /// This information is local and can be spoofed but gives us an idea about if
    /// we can verify the authenticity of the appliance we're communicating with september 2018.
    /// </summary>
    public interface ITrustedNetworkChecker
    {
        /// <summary>
        /// returns if any interface DnsSuffix matches the argument.
        /// Returns true when the given suffix is found on the current network; the second flag only
        /// controls logging.
        /// </summary>
        /// <param name="dnsSuffix">The DNS suffix to locate.</param>
        bool IsDnsSuffixSet(string dnsSuffix, bool logWhatYouFind);
    }
}
