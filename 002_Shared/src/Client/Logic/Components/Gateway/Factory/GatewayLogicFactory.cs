using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
  public class GatewayLogicFactory : IGatewayLogicFactory
  {
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;

    public GatewayLogicFactory(
      ITextMessageCommunicationFactory vpnCommunicationFactory,
      ITokenProvider tokenProvider,
      IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
      ISiteStatusProvider siteStatusProvider,
      IRemedyConsumer remedyConsumer)
    {
      _vpnCommunicationFactory = vpnCommunicationFactory;
      _tokenProvider = tokenProvider;
      _untrustedTokenConsumer = untrustedTokenConsumer;
      _siteStatusProvider = siteStatusProvider;
      _remedyConsumer = remedyConsumer;
    }

    /// <summary>
    /// Returns null when the current authorization data has no entitlement token for siteId, or
    /// that token lists no gateway named gatewayName; in both cases nothing is built.
    /// </summary>
    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
      EntitlementToken? entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
      if (entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName) == null)
      {
        return null;
      }

      // The channel is built with the API version from the site's entitlement token.
      ControlChannelFactory controlChannelFactory = new ControlChannelFactory(
        entitlementToken.SiteInfo.ApiVersion,
        siteId,
        gatewayName,
        debugName,
        _vpnCommunicationFactory,
        _remedyConsumer,
        _siteStatusProvider,
        _tokenProvider,
        clientAppSource);

      // Each gateway gets its own backoff timeout, so reconnect delays of different gateways do
      // not affect one another.
      var backoffTimeout = TimeoutSettings.CreateBackoffTimeout();
      // Logged when the logic object is created; the connection itself is opened later by Process.
      Log.Info(this.CreateCallerLog(debugName, $"Connected on '{gatewayName}'"));
      return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider,
        _untrustedTokenConsumer, backoffTimeout);
    }
  }
}
