using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.TrustedNetwork;

namespace Shared.Client.Logic.Components.TrustedNetwork
{
	/// <summary>
	/// Pauses the tunnel while the authorization data's DNS suffix is seen on the current network
	/// and resumes it once the suffix is gone, checking at most every 30 seconds.
	/// </summary>
	public class TrustedNetworkLogic
	{
		public delegate void Suspend(bool byPolicy);

		public delegate void Resume();

		private readonly ITokenProvider _tokenProvider;

		private readonly SiteStatusProvider _siteStatusProvider;

		private readonly ITrustedNetworkChecker _trustedNetworkChecker;

		private bool _suspended;

		private readonly Shared.Base.Types.Timeout _checkTrustedNetworkTimeout;

		public event Suspend OnSuspend;

		public event Resume OnResume;

		public TrustedNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ITrustedNetworkChecker trustedNetworkChecker)
		{
			_tokenProvider = tokenProvider;
			_siteStatusProvider = siteStatusProvider;
			_trustedNetworkChecker = trustedNetworkChecker;
			_checkTrustedNetworkTimeout = new Shared.Base.Types.Timeout(30.0, Shared.Base.Types.Timeout.Behavior.Inactive);
		}

		public void Process(Time currentTime)
		{
			// A suspension made elsewhere through the site status is left alone; this logic only
			// acts when it is not suspended there, or when it made the suspension itself.
			if (_siteStatusProvider.Suspended && !_suspended)
			{
				return;
			}
			// The timeout starts inactive, so the first call checks at once, and later calls wait
			// until the 30 seconds have elapsed.
			if (!_checkTrustedNetworkTimeout.HasTimedOut(currentTime))
			{
				return;
			}
			// The timeout is re-armed before the check, so the next check waits the full interval
			// even when this one finds nothing to change.
			_checkTrustedNetworkTimeout.ActivateTimeout(currentTime, Shared.Base.Types.Timeout.Behavior.Normal);
			// Null when there is no authorization data yet; the checker then gets a null suffix.
			string trustedNetworkCheckDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
			Log.Debug("Checking DNS Suffix '" + trustedNetworkCheckDnsSuffix + "'.");
			// Findings are logged only while not suspended, so a suspended client that keeps
			// seeing the trusted network every 30 seconds does not repeat the log.
			if (_trustedNetworkChecker.IsDnsSuffixSet(trustedNetworkCheckDnsSuffix, !_suspended))
			{
				if (!_suspended)
				{
					Log.Info("Running on a trusted network. Suspending.");
					// Handlers run before the flag is set, so while they run this logic still
					// reads as not suspended.
					this.OnSuspend?.Invoke(byPolicy: true);
					_suspended = true;
				}
			}
			else if (_suspended)
			{
				Log.Info("Running on an untrusted network. Resuming.");
				this.OnResume?.Invoke();
				_suspended = false;
			}
		}

		/// <summary>
		/// Lets the caller force a fresh check instead of waiting out the interval.
		/// </summary>
		public void ResetTimeout()
		{
			_checkTrustedNetworkTimeout.Reset();
		}
	}
}
