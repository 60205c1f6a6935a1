using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types {
    /// <summary>
    /// Holds gateway status entries in a dictionary. The key's meaning is set by whoever fills it.
    /// </summary>
    public class Sites {
        public Dictionary<string, SiteStatus> Statuses { get; }

        public Sites() {
            Statuses = new Dictionary<string, SiteStatus>();
        }

        /// <summary>
        /// Keeps the caller's dictionary as is, so changes made by either side are visible to both.
        /// </summary>
        public Sites(Dictionary<string, SiteStatus> statuses) {
            Statuses = statuses;
        }
    }
}
