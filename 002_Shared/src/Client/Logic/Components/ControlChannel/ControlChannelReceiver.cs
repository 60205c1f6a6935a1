using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Per-site sink for control channel events. It forwards remedy prompts to the remedy consumer
    /// and token changes to the token provider.
    /// </summary>
    public class ControlChannelReceiver : IControlChannelRemedyEvents
    {
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// One properties instance is created per receiver and passed with every remedy this
        /// receiver forwards.
        /// </summary>
        private readonly ConsumableProperties _remedyProps = new ConsumableProperties();
        private readonly ClientAppSource _clientAppSource;

        public ControlChannelReceiver(string siteId, string debugName,
            IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource)
        {
            _siteId = siteId;
            _debugName = debugName;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
        }

        public void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage, _remedyProps);
        }

        public void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
            _remedyConsumer.Consume(otp, _remedyProps);
        }

        public void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
            _remedyConsumer.Consume(reason, _remedyProps);
        }

        public void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword, _remedyProps);
        }

        /// <summary>
        /// A revocation updates the token the same way a renewal does. The server's revocation
        /// reason is not passed to the token provider.
        /// </summary>
        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info("Token revocation for [" + tokenRevocation.TokenId + "] is received by '" + _debugName + "'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info("Token renewal for [" + tokenRenewal.TokenId + "] is received by '" + _debugName + "'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        /// <summary>
        /// The removal message names no token. The id of the claims token currently held is used,
        /// and a time left of 0 is passed for it.
        /// </summary>
        public void HandleSessionRemoved(SessionRemoved sessionRemoved)
        {
            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info("Session removed for [" + tokenId + "] is received by '" + _debugName + "'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }

        public void HandleAppUpdate(AppsContract appsContract)
        {
            // Apps are only published when an entitlement token exists for this site, because the
            // site name and short name come from it.
            var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
            if (entitlement == null)
            {
                // Without an entitlement, the previously published ClientApps are left unchanged.
                Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
                return;
            }

            var siteInfo = entitlement.SiteInfo;
            // Replaces the whole app list with what the update contains. Apps left out of the
            // update disappear.
            _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, siteInfo.ShortName, appsContract);
        }
    }
}
