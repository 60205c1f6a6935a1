using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OtpInitializeRequestContract
    {
        /// <summary>
        /// EmitDefaultValue is true, so a null password is still sent as an explicit null rather
        /// than dropped.
        /// </summary>
        [DataMember(Name = "userPassword", EmitDefaultValue = true)]
        public string UserPassword { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
