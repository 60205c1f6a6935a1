using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Controller tokens are JWTs: base64url header, payload and signature joined by dots. The
    /// client only reads them (the controller and the gateways check the signature); a header with
    /// "zip":"DEF" means the payload is raw-DEFLATE compressed. Times are ISO 8601 strings and the
    /// user name is the "username" entry of the claims token's plainClaims. The untrusted claims
    /// token the client sends is an unsigned JWT ("alg":"none") whose payload is the claims object.
    /// Malformed tokens throw FormatException.
    /// </summary>
    public static class TokenParser
    {
        public const string UsernameClaim = "username";

        private const string UnsignedHeader = "{\"alg\":\"none\",\"typ\":\"JWT\"}";

        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            var claims = Serializer.ToJson(untrustedClaimsToken.Snapshot());
            return $"{Base64UrlEncoder.Encode(UnsignedHeader)}.{Base64UrlEncoder.Encode(claims)}.";
        }

        public static ClaimsToken ParseClaimsToken(string token)
        {
            var payload = ReadPayload<ClaimsTokenContract>(token);
            object username = null;
            payload.PlainClaims?.TryGetValue(UsernameClaim, out username);
            var info = new ClaimsTokenInfo(payload.TokenId, payload.DistinguishedName, username?.ToString(), ParseTime(payload.Expires));
            return new ClaimsToken(token, info);
        }

        public static EntitlementToken ParseEntitlementToken(SiteInfoContract site)
        {
            var payload = ReadPayload<EntitlementTokenContract>(site.EntitlementToken);
            var info = new EntitlementTokenInfo(payload.TokenId, payload.AllocatedIp?.V4, payload.AllocatedIp?.V6, ParseTime(payload.Expires));

            var protocol = Enum.TryParse(site.VpnProtocol, true, out ConnectionHandshake handshake) ? handshake : ConnectionHandshake.Tls;
            var gateways = (site.Gateways ?? new List<GatewayContract>())
                .Select(gateway => new GatewayInfo { Name = gateway.Name, Host = gateway.Host, Weight = gateway.Weight, VpnProtocol = protocol })
                .ToList();
            var siteInfo = new SiteInfo(site.SiteName, site.ShortName, site.Description, site.SiteId, site.TokenVersion, site.ApiVersion,
                site.Routing?.Routes ?? new List<string>(), site.Routing?.ExcludedRoutes ?? new List<string>(), gateways,
                site.SpaKeyName, site.SpaKey, site.Routing?.EntitlementBasedRouting ?? false);

            var siteEntitlements = new SiteEntitlements
            {
                Name = site.SiteName,
                ShortName = site.ShortName,
                Entitlements = (payload.Entitlements ?? new List<EntitlementContract>()).Select(ToEntitlement).ToList()
            };
            return new EntitlementToken(site.EntitlementToken, info, siteInfo, siteEntitlements);
        }

        private static Entitlement ToEntitlement(EntitlementContract entitlement)
        {
            var appShortcuts = entitlement.AppShortcuts
                               ?? (entitlement.AppShortcut == null ? new List<AppShortcutContract>() : new List<AppShortcutContract> { entitlement.AppShortcut });
            return new Entitlement
            {
                Name = entitlement.Name,
                Conditions = entitlement.Conditions ?? new List<string>(),
                PolicyNames = entitlement.PolicyNames ?? new List<string>(),
                AppShortcuts = appShortcuts,
                Actions = (entitlement.Actions ?? new List<ActionContract>()).Select(action => new EntitlementAction
                {
                    Action = action.Action,
                    Subtype = action.Subtype,
                    Hosts = action.Hosts ?? new List<string>(),
                    Ports = action.Ports ?? new List<string>(),
                    Types = action.Types ?? new List<string>()
                }).ToList()
            };
        }

        private static T ReadPayload<T>(string token)
        {
            var parts = token?.Split('.');
            if (parts == null || parts.Length < 2)
            {
                throw new FormatException("The token is not a JWT.");
            }
            var header = Encoding.UTF8.GetString(Base64UrlEncoder.DecodeBytes(parts[0])).ToObject<JwtHeaderContract>();
            var payload = Base64UrlEncoder.DecodeBytes(parts[1]);
            if (header?.Zip == Zip.DEF)
            {
                payload = Inflate(payload);
            }
            var contract = Encoding.UTF8.GetString(payload).ToObject<T>();
            return contract != null ? contract : throw new FormatException("The token has no payload.");
        }

        private static byte[] Inflate(byte[] deflated)
        {
            try
            {
                using (var inflater = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
                using (var inflated = new MemoryStream())
                {
                    inflater.CopyTo(inflated);
                    return inflated.ToArray();
                }
            }
            catch (InvalidDataException e)
            {
                throw new FormatException(e.Message, e);
            }
        }

        private static DateTime ParseTime(string time)
        {
            return string.IsNullOrEmpty(time)
                ? default
                : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
