using System.Globalization;
using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Serialized with the wire names given in each DataMember; renaming a property does not change
    /// the payload, but changing a Name does.
    /// </summary>
    [DataContract]
    public class Os
    {
        [DataMember(Name = "name")]
        public string Name { get; protected set; }
        [DataMember(Name = "family")]
        public string Family { get; protected set; }
        [DataMember(Name = "version")]
        public string Version { get; protected set; }
        [DataMember(Name = "type")]
        public string Type { get; protected set; }
        [DataMember(Name = "platform")]
        public string Platform { get; protected set; }
        [DataMember(Name = "hostname")]
        public string Hostname { get; protected set; }
        [DataMember(Name = "lcid")]
        public string Lcid { get; protected set; }

        /// <summary>
        /// Left out of the payload when null, so an Os without a parent serializes without a
        /// "parent" key.
        /// </summary>
        [DataMember(Name = "parent", EmitDefaultValue = false)]
        public string Parent { get; protected set; }

        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname, string? parent = null, string? locale = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            // With no locale the current culture's LCID is used; an unknown locale name makes
            // GetCultureInfo throw rather than yield null.
            Lcid = locale == null ? CultureInfo.CurrentCulture.LCID.ToString() : CultureInfo.GetCultureInfo(locale)?.LCID.ToString();
            Parent = parent;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }
            var os = obj as Os;
            return os != null && Equals(os);
        }

        /// <summary>
        /// Lcid and Parent are not compared, so two Os values differing only in locale or parent
        /// count as equal.
        /// </summary>
        protected bool Equals(Os other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) && string.Equals(Version, other.Version) && string.Equals(Type, other.Type) && string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
        }

        /// <summary>
        /// Hashes the same six fields Equals compares, keeping equal objects on equal hashes; null
        /// fields contribute 0.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((((Name?.GetHashCode() ?? 0) * 397) ^ (Family?.GetHashCode() ?? 0)) * 397) ^ (Version?.GetHashCode() ?? 0)) * 397 ^ (Type?.GetHashCode() ?? 0)) * 397 ^ (Platform?.GetHashCode() ?? 0)) * 397 ^ (Hostname?.GetHashCode() ?? 0);
        }
    }
}
