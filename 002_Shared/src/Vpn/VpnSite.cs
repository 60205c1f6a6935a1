using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Shared.Client.Spa;

namespace Shared.Vpn
{
	/// <summary>
	/// One site of a VpnDeployment, as the deployment JSON carries it to the device. Like the other
	/// deployment types it is filled through the JsonConstructor parameters, matched by name.
	/// It holds no tunnel: the device builds its own site object (VpnProxySite) for that.
	/// </summary>
	[DataContract]
	public class VpnSite
	{
		[DataMember]
		public string Name { get; }

		[DataMember(EmitDefaultValue = false)]
		public string Ip4 { get; }

		[DataMember(EmitDefaultValue = false)]
		public string Ip6 { get; }

		[DataMember]
		public List<string> Routes { get; }

		[DataMember]
		public List<VpnGateway> Gateways { get; }

		[DataMember]
		public List<string> ExcludedRoutes { get; }

		[DataMember]
		public SpaConfigWithMode SpaConfigWithMode { get; }

		[DataMember]
		public bool EntitlementBasedRouting { get; }

		[JsonConstructor]
		public VpnSite(string name, string ip4, string ip6, List<string> routes, List<VpnGateway> gateways,
			List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode, bool entitlementBasedRouting)
		{
			Name = name;
			Ip4 = ip4;
			Ip6 = ip6;
			Routes = routes;
			Gateways = gateways;
			ExcludedRoutes = excludedRoutes;
			SpaConfigWithMode = spaConfigWithMode;
			EntitlementBasedRouting = entitlementBasedRouting;
		}

		public bool HasIp(bool ipv4)
		{
			return !string.IsNullOrEmpty(ipv4 ? Ip4 : Ip6);
		}

		/// <summary>
		/// The data site has no tunnel to send on, so nothing is sent.
		/// </summary>
		public bool SendTo(string msg, bool cache)
		{
			return false;
		}

		public void Logout()
		{
		}

		public void CloseTunnel(bool sendStatus)
		{
		}
	}
}
