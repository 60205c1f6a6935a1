using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
  [DataContract]
  public struct Gateway
  {
    [DataMember(Name = "id")]
    public readonly string Id;

    [DataMember(Name = "address")]
    public readonly string Address;

    [DataMember(Name = "protocol")]
    public readonly string Protocol;

    [DataMember(Name = "weight")]
    public readonly int Weight;

    public Gateway(string id, string address, string protocol, int weight)
    {
      Id = id;
      Address = address;
      Protocol = protocol;
      Weight = weight;
    }

    public override string ToString()
    {
      return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
    }

    /// <summary>
    /// Compares all four serialized fields; null strings count as equal to each other.
    /// </summary>
    private bool Equals(Gateway other)
    {
      return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Gateway)) return false;
      return Equals((Gateway)obj);
    }

    /// <summary>
    /// Uses the same fields as Equals so equal gateways hash equally. unchecked lets the multiply
    /// by 397 wrap instead of throwing on overflow.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        var hashCode = Weight;
        hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
        return hashCode;
      }
    }

    public static bool operator ==(Gateway left, Gateway right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(Gateway left, Gateway right)
    {
      return !left.Equals(right);
    }
  }
}
