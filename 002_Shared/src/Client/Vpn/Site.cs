using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// Client view of a site, built from SiteInfo; only Name is fixed after construction.
    /// </summary>
    public class Site
    {
        public string Name { get; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public string Gateway { get; set; }
        public bool Connected { get; set; }
        public int EntitlementCount { get; set; }

        public Site(SiteInfo siteInfo)
        {
            Name = siteInfo.SiteId;
            Gateway = siteInfo.GatewayName;
        }

        /// <summary>
        /// Compares element by element with Equals, so the order of the lists matters.
        /// </summary>
        public static bool AreSitesEqual(IReadOnlyList<Site> a, IReadOnlyList<Site> b)
        {
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// The operator compares only Connected, Name and EntitlementCount, while Equals also
        /// compares ShortName, Description and Gateway; the two can disagree.
        /// </summary>
        public static bool operator ==(Site a, Site b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

            return a.Connected == b.Connected &&
                   a.Name == b.Name &&
                   a.EntitlementCount == b.EntitlementCount;
        }

        public static bool operator !=(Site a, Site b)
        {
            return !(a == b);
        }

        protected bool Equals(Site other)
        {
            return Name == other.Name && ShortName == other.ShortName && Connected == other.Connected &&
                   EntitlementCount == other.EntitlementCount && Description == other.Description &&
                   Gateway == other.Gateway;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Site) obj);
        }

        /// <summary>
        /// Hashes a subset of the fields Equals uses, so objects that are equal always get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ShortName != null ? ShortName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Connected.GetHashCode();
                hashCode = (hashCode * 397) ^ EntitlementCount;
                return hashCode;
            }
        }
    }
}
