using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// No DataContract attribute on this subclass, unlike its base.
    /// </summary>
    public class AuthenticationErrorContract : RestErrorContract
    {
        [DataMember(Name = "failureType")]
        public string FailureType { get; set; }
    }
}
