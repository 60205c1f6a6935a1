using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// One app shortcut of a site, from the entitlement token or from the site's gateway.
    /// </summary>
    public class ClientApp
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string EntitlementName { get; set; }
        public string SiteName { get; set; }
        public string SiteShortName { get; set; }
        public ClientAppData Data { get; set; } = new ClientAppData();
        public ClientAppStatus Status { get; set; }
        public string[] BlockedDescription { get; set; }
        public List<ClientAppRemedy> Remedies { get; set; } = new List<ClientAppRemedy>();

        public bool IsBlocked() => Status == ClientAppStatus.Blocked;
    }

    public class ClientAppData
    {
        public string Description { get; set; }
        public string Uri { get; set; }
        public int Color { get; set; }
    }
}
