using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
  /// <summary>
  /// Data contract for a gateway that is not connected; the "id" member always holds the fixed
  /// value set in the constructor.
  /// </summary>
  [DataContract]
  public class DisconnectedGateway
  {
    [DataMember(Name = "id")]
    public readonly string ConfigId;

    [DataMember(Name = "site-id")]
    public readonly string SiteId;

    [DataMember(Name = "gw-id")]
    public readonly string GatewayId;

    public DisconnectedGateway(string siteId, string gatewayId)
    {
      // Constant for every instance, so all entries share the same id and differ only by site and
      // gateway.
      ConfigId = "staticid";
      SiteId = siteId;
      GatewayId = gatewayId;
    }
  }
}
