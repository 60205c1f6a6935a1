using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    /// Builds client apps from a gateway's app update and from the app shortcuts of the entitlement
    /// token.
    /// </summary>
    public static class ClientAppParser
    {
        public static List<ClientApp> ParseSiteApps(string siteName, string shortName, AppsContract appsContract)
        {
            return appsContract.Apps.Select(app => new ClientApp
            {
                Id = app.Key,
                DisplayName = app.Value.Name,
                EntitlementName = app.Value.EntitlementName,
                SiteName = siteName,
                SiteShortName = shortName,
                Data = new ClientAppData { Description = app.Value.Description, Uri = app.Value.Url, Color = app.Value.ColorCode },
                Status = app.Value.Status,
                BlockedDescription = app.Value.BlockedDescription,
                Remedies = (app.Value.Remedies ?? new List<AppRemedyContract>()).Select(ParseRemedy).ToList()
            }).ToList();
        }

        /// <summary>
        /// Entitlement shortcuts carry no remedies; they are available until the gateway says otherwise.
        /// </summary>
        public static List<ClientApp> ParseEntitlementApps(SiteEntitlements site)
        {
            return site.Entitlements
                .SelectMany(entitlement => (entitlement.AppShortcuts ?? new List<Controller.Contracts.AppShortcutContract>())
                    .Select(shortcut => new ClientApp
                    {
                        Id = $"{site.Name}/{entitlement.Name}/{shortcut.Name}",
                        DisplayName = shortcut.Name,
                        EntitlementName = entitlement.Name,
                        SiteName = site.Name,
                        SiteShortName = site.ShortName,
                        Data = new ClientAppData { Description = shortcut.Description, Uri = shortcut.Url, Color = shortcut.ColorCode },
                        Status = ClientAppStatus.Available
                    }))
                .ToList();
        }

        private static ClientAppRemedy ParseRemedy(AppRemedyContract remedy)
        {
            var name = string.IsNullOrEmpty(remedy.Name) ? remedy.DisplayName : remedy.Name;
            return new ClientAppRemedy
            {
                Name = name,
                Type = remedy.Type,
                Active = remedy.Active,
                GroupId = remedy.GroupId,
                Consumable = CreateConsumable(remedy, name)
            };
        }

        private static IConsumable CreateConsumable(AppRemedyContract remedy, string name)
        {
            switch (remedy.Type)
            {
                case "display-message":
                    return new RemedyDisplayMessage(remedy.Message, remedy.ActionIdentifier, remedy.GroupId);
                case "otp-authentication":
                    return new RemedyOtp(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, remedy.ProviderId, name), remedy.ActionIdentifier, remedy.GroupId);
                case "password-authentication":
                    return new RemedyEnterPassword(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, remedy.ProviderId, name), remedy.ActionIdentifier, remedy.GroupId);
                case "reason":
                    return new RemedyReason(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, System.Guid.Empty, name), remedy.ActionIdentifier, remedy.GroupId);
                default:
                    Log.Warn($"App remedy '{name}' has the unsupported type '{remedy.Type}'.");
                    return null;
            }
        }
    }
}
