using System.Collections.Generic;
using System.Runtime.Serialization;

#pragma warning disable 1591

namespace Shared.Client.Logic.Provider.Contracts;

[DataContract]
public class RingfenceContract
{
    [DataMember(Name = "name")]
    public string Name;
    [DataMember(Name = "action")]
    public string Action { get; set; }
    [DataMember(Name = "protocol")]
    public string Protocol { get; set; }
    [DataMember(Name = "direction")]
    public string Direction { get; set; }
    [DataMember(Name = "hosts")]
    public List<string> Hosts { get; set; }
    [DataMember(Name = "ports")]
    public List<string> Ports { get; set; }

    /// <summary>
    /// Hosts and Ports are compared by reference, so two contracts with equal but separate lists
    /// are not equal.
    /// </summary>
    private bool Equals(RingfenceContract other)
    {
        return string.Equals(Name, other.Name) && string.Equals(Action, other.Action)
                                               && string.Equals(Protocol, other.Protocol)
                                               && string.Equals(Direction, other.Direction)
                                               && Equals(Hosts, other.Hosts) && Equals(Ports, other.Ports);
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == GetType() && Equals((RingfenceContract)obj);
    }

    /// <summary>
    /// Each field is folded in with multiplier 397 inside unchecked, so overflow wraps instead of
    /// throwing. The list hashes are reference-based, which matches Equals.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = ((Name != null ? Name.GetHashCode() : 0) * 397) ^ (Action != null ? Action.GetHashCode() : 0);
            hashCode = ((hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0));
            hashCode = (hashCode * 397) ^ (Direction != null ? Direction.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Hosts != null ? Hosts.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Ports != null ? Ports.GetHashCode() : 0);
            return hashCode;
        }
    }

    public override string ToString()
    {
        // Hosts and Ports print as their type name, not their contents.
        return $"{nameof(Name)}: {Name}, {nameof(Action)}: {Action}, {nameof(Protocol)}: {Protocol}, {nameof(Direction)}: {Direction}, {nameof(Hosts)}: {Hosts}, {nameof(Ports)}: {Ports}";
    }
}
