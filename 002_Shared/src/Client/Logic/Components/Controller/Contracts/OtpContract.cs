using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OtpContract
    {
        public OtpContract()
        {
            // Subclasses overwrite this discriminator in their own constructors, so the default
            // applies only to a plain OtpContract.
            Type = "DefaultTimeBased";
        }

        [DataMember(Name = "type")]
        public string Type { get; protected set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }
        
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        /// <summary>
        /// Serialized as a Guid here, while the initialize request carries the provider id as a
        /// string.
        /// </summary>
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        public override string ToString()
        {
            // Otp is left out so the one-time password never reaches the log.
            return $"Type: {Type}, ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}";
        }
    }
}
