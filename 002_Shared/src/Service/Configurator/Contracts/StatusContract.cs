using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// If the field is absent it deserializes as false, and entitlements are not requested.
    /// </summary>
    [DataContract]
    public class StatusContract
    {
        [DataMember(Name = "showEntitlements", IsRequired = false)]
        public bool ShowEntitlements { get; set; }
    }
}
