/*
 * Turns a site configuration into a VpnDeployment, and turns one site's connection state back into
 * a SiteStatus entry. ConvertToVpnDeployment maps each site through ConvertToVpnSite, which maps
 * each of the site's gateways through ConvertToVpnGateway. It then picks the DNS servers and
 * search domains according to the policy domains. ConvertToSiteStatus works in the other
 * direction: it turns a tunnel status and an SSL error code into the string and integer code that
 * SiteStatus carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Ssl;

namespace Shared.Vpn
{
	public static class SiteConfigToDeploy
	{
		public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
		{
			var vpnSites = siteConfig.Sites.Select(ConvertToVpnSite).ToList();
			var dnsServers = siteConfig.DnsServers;
			var dnsSearchDomains = siteConfig.DnsSearchDomains.Where(d => !d.EndsWith(".default")).ToList();
			var defaultDnsPolicyDomain = siteConfig.PolicyDnsDomains.FirstOrDefault(d => d.EndsWith(".default"));
			// split dns entries between .default and others
			if (defaultDnsPolicyDomain != null)
			{
				// When any policy domain ends in ".default", no DNS servers are pushed, and all
				// policy domains, including the ".default" ones, become the search domains. For
				// example, policy ["corp", "a.default"] gives servers [] and search domains
				// ["corp", "a.default"]. Without such an entry, the configured servers stay and
				// the ".default" search domains are dropped.
				dnsServers = new List<string>();
				dnsSearchDomains = siteConfig.PolicyDnsDomains;
			}

			return new VpnDeployment(vpnSites, dnsServers, dnsSearchDomains, siteConfig.Controllers,
				siteConfig.ProxyAutoConfigUrl, siteConfig.ProxyAutoConfigUrlPersist);
		}

		private static VpnSite ConvertToVpnSite(Site site)
		{
			var gateways = site.Gateways.Select(ConvertToVpnGateway).ToList();
			return new VpnSite(site.Id, site.AllocatedIpv4, site.AllocatedIpv6, site.Routes, gateways,
				site.ExcludedRoutes, site.SpaConfigWithMode, site.EntitlementBasedRouting);
		}

		private static VpnGateway? ConvertToVpnGateway(Gateway gateway)
		{
			var url = $"http://{gateway.Address}";
			// A malformed address returns null, and Select in ConvertToVpnSite keeps that null in
			// the site's gateway list.
			if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
				return null;

			var uri = new Uri(url);
			// weight here is composition of weight and group in 1000/1000
			return new VpnGateway(gateway.Id, uri.Host, uri.Port, gateway.Protocol, gateway.Weight);
		}

		public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string siteName, string gatewayName,
			string gwhost, string gwip, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
		{
			var siteStatus = new SiteStatus()
			{
				GatewayName = gatewayName,
				Host = gwhost,
				Ip = gwip,
				Status = ConvertToSiteState(status),
				ErrorCode = (int)VpnDriverErrorFromSslErrorCode(error),
				ProtocolVersion = protocolVersion
			};

			return new Dictionary<string, SiteStatus> { { siteName, siteStatus } };
		}

		private static string ConvertToSiteState(VpnSiteStatus status)
		{
			switch (status)
			{
				case VpnSiteStatus.Connected:
					return "connected";
				case VpnSiteStatus.Up:
					return "up";
				// Any status other than Connected or Up is reported as disconnected.
				default:
					return "disconnected";
			}
		}
        
		private static VpnDriverError VpnDriverErrorFromSslErrorCode(SslErrorCode error)
		{
			// CA, name and CRL failures count as server certificate problems, decode and client
			// certificate failures count as local certificate problems, and everything else is
			// Unknown.
			switch (error)
			{						
				case SslErrorCode.NO_ERROR:
					return VpnDriverError.None;
				case SslErrorCode.ERR_CONNECT_GENERIC_ERROR:
					return VpnDriverError.Unknown;
				case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
					return VpnDriverError.BadServerCertificate;	
				case SslErrorCode.ERR_CONNECT_SSL_ERROR:
					return VpnDriverError.Unknown;
				case SslErrorCode.ERR_CONNECT_DECODE_ERROR:
					return VpnDriverError.BadCertificate;	
				case SslErrorCode.ERR_CONNECT_NAME_ERROR:
					return VpnDriverError.BadServerCertificate;
				case SslErrorCode.ERR_CONNECT_TIMEOUT_ERROR:
					return VpnDriverError.Unknown;
				case SslErrorCode.ERR_CONNECT_CRL_ERROR:
					return VpnDriverError.BadServerCertificate;
				case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
					return VpnDriverError.BadCertificate;		
				default:
					return VpnDriverError.Unknown;
			}
		}
	}
}
