using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet authorization key of a controller or site; without a key no packet is sent
    /// before connecting.
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        /// <summary>
        /// Name reported when a profile carries no SPA config of its own; it comes with no key.
        /// </summary>
        private const string BuiltInName = "builtin";

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        public static SpaConfig BuiltIn()
        {
            return new SpaConfig { Name = BuiltInName };
        }

        /// <summary>
        /// A key asks the native connect for "udp-tcp" authorization, no key for "none".
        /// </summary>
        public SpaConfigWithMode ToSpaConfig()
        {
            return new SpaConfigWithMode(string.IsNullOrEmpty(Key) ? SpaConfigWithMode.NoSpa : "udp-tcp", Name, Key);
        }

        public override bool Equals(object obj)
        {
            return obj is SpaConfig other && Name == other.Name && Key == other.Key;
        }

        public override int GetHashCode()
        {
            return ((Name?.GetHashCode() ?? 0) * 397) ^ (Key?.GetHashCode() ?? 0);
        }
    }
}
