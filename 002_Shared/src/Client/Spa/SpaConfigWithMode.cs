using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Shared.Client.Spa
{
    /// <summary>
    /// SPA config as the native connect takes it; it travels inside the deployment JSON. Mode is
    /// never null, because the connect lower-cases it.
    /// </summary>
    [DataContract]
    public class SpaConfigWithMode
    {
        public const string NoSpa = "none";

        [DataMember(Name = "mode")]
        public string Mode { get; }

        [DataMember(Name = "name")]
        public string Name { get; }

        [DataMember(Name = "key")]
        public string Key { get; }

        [JsonConstructor]
        public SpaConfigWithMode(string mode, string name, string key)
        {
            Mode = mode ?? NoSpa;
            Name = name;
            Key = key;
        }

        public override bool Equals(object obj)
        {
            return obj is SpaConfigWithMode other && Mode == other.Mode && Name == other.Name && Key == other.Key;
        }

        public override int GetHashCode()
        {
            return (((Mode.GetHashCode() * 397) ^ (Name?.GetHashCode() ?? 0)) * 397) ^ (Key?.GetHashCode() ?? 0);
        }
    }
}
