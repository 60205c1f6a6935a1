using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types {
    /// <summary>
    /// Pairs a site identifier with a gateway name that can be set later.
    /// </summary>
    public class SiteInfo
    {
        public string SiteId { get; }

        public string GatewayName { get; set; }
        public SiteInfo(string siteId) {
            SiteId = siteId;
        }
    }
}
