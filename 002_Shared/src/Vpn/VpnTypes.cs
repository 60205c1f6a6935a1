/*
 * Holds the deployable VPN layout: a VpnDeployment with its sites and its DNS, controller and
 * proxy settings, plus the VpnGateway entries those sites use. Both types are built through
 * constructors marked for JSON, expose read-only data members, and define value-style Equals and
 * GetHashCode. At run time VpnDeployment also sends messages to its sites and tears their tunnels
 * down, and it uses the Sites list itself as the lock for both of those calls. VpnGateway splits a
 * combined weight into a weight and a group, and it carries mutable health fields that are left
 * out of serialization and equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Shared.Vpn
{
	[DataContract]
	public class VpnDeployment
	{
		[DataMember]
		public List<VpnSite> Sites { get; }

		[DataMember]
		public List<string> DnsServers { get; }

		[DataMember]
		public List<string> SearchDomains { get; }

		[DataMember]
		public List<string> Controllers { get; }

		[DataMember]
		public string ProxyAutoConfigUrl { get; }
		
		[DataMember]
		public bool ProxyAutoConfigUrlPersist { get; }

		[JsonConstructor]
		public VpnDeployment(List<VpnSite> sites, List<string> dnsServers, List<string> searchDomains,
			List<string> controllers, string proxyAutoConfigUrl, bool proxyAutoConfigUrlPersist)
		{
			Sites = sites;
			DnsServers = dnsServers;
			SearchDomains = searchDomains;
			Controllers = controllers;
			ProxyAutoConfigUrl = proxyAutoConfigUrl;
			ProxyAutoConfigUrlPersist = proxyAutoConfigUrlPersist;
		}

		/// <summary>
		/// Returns the address from the first site that holds one of the requested family, or null
		/// when no site does.
		/// </summary>
		public string GetIP(bool ipv4)
		{
			var site = Sites.Find(s => s.HasIp(ipv4));
			return ipv4 ? site?.Ip4 : site?.Ip6;
		}

		public bool SendTo(string id, string msg)
		{
			var res = false;
			// Locking on Sites keeps this lookup from overlapping with Undeploy, which empties the
			// same list. Only the first site whose Name equals id gets the message, and the method
			// returns false when no site matches.
			lock (Sites)
			{
				foreach (var site in Sites)
				{
					if (id != site.Name)
						continue;

					res = site.SendTo(msg, true);
					break;
				}
			}

			return res;
		}

		public void Undeploy()
		{
			lock (Sites)
			{
				foreach (var site in Sites)
				{
					site.Logout();
					site.CloseTunnel(false);
				}

				// The list is cleared after every tunnel has been closed, still under the lock, so
				// a later SendTo finds no sites.
				Sites.Clear();
			}
		}

		protected bool Equals(VpnDeployment other)
		{
			// List<T> does not override Equals, so the list members compare by reference, while
			// the string and bool members compare by value.
			return Equals(Sites, other.Sites) && Equals(DnsServers, other.DnsServers) && Equals(SearchDomains, other.SearchDomains) && Equals(Controllers, other.Controllers) && Equals(ProxyAutoConfigUrl, other.ProxyAutoConfigUrl) && Equals(ProxyAutoConfigUrlPersist, other.ProxyAutoConfigUrlPersist);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((VpnDeployment)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = (Sites != null ? Sites.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (DnsServers != null ? DnsServers.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (SearchDomains != null ? SearchDomains.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Controllers != null ? Controllers.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (ProxyAutoConfigUrl != null ? ProxyAutoConfigUrl.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (ProxyAutoConfigUrlPersist.GetHashCode());
				return hashCode;
			}
		}
	}

	[DataContract]
	public class VpnGateway
	{
		[DataMember]
		public string Id { get; }
		[DataMember]
		public string Hostname { get; }
		[DataMember(EmitDefaultValue = false)]
		public string Ip { get; }
		[DataMember]
		public int Port { get; }
		[DataMember]
		public string Protocol { get; }
		[DataMember]
		public int Weight { get; }
		/// <summary>
		/// Group is not a data member, so it is always rebuilt from the weight passed to a
		/// constructor.
		/// </summary>
		public uint Group { get; }
		public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;

		public uint AppsTotal { get; set; }
		public uint AppsUnhealthy { get; set; }

		public DateTime DeadAt { get; set; } = DateTime.MinValue;

		[JsonConstructor]
		public VpnGateway(string id, string hostname, string ip, int port, string protocol, int weight)
		{
			Id = id;
			Hostname = hostname;
			Ip = ip;
			Port = port;
			Protocol = protocol;
			// The incoming weight packs the two values as group*1000 + weight. For example, 2150
			// gives Weight 150 and Group 2.
			Weight = weight % 1000;
			Group = (uint)(weight / 1000);
		}
		
		/// <summary>
		/// This constructor leaves Ip null, and EmitDefaultValue = false then omits Ip when the
		/// object is serialized.
		/// </summary>
		public VpnGateway(string id, string address, int port, string protocol, int weight)
		{
			Id = id;
			Port = port;
			Protocol = protocol;
			Weight = weight % 1000;
			Group = (uint)(weight / 1000);
			Hostname = address;
		}

		/// <summary>
		/// Id and the health fields are left out, so two gateways with the same endpoint, protocol,
		/// weight and group are equal even when their ids differ.
		/// </summary>
		protected bool Equals(VpnGateway other)
		{
			return string.Equals(Hostname, other.Hostname) && string.Equals(Ip, other.Ip) && Port == other.Port && string.Equals(Protocol, other.Protocol) && Weight == other.Weight && Group == other.Group;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((VpnGateway)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = (Hostname != null ? Hostname.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (Ip != null ? Ip.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ Port;
				hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ Weight;
				hashCode = (hashCode * 397) ^ (int)Group;
				return hashCode;
			}
		}
	}
}
