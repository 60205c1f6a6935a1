using System.Runtime.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationContract
    {
        [DataMember(Name = "username", IsRequired = false)]
        public string Username { get; set; }

        [DataMember(Name = "password", IsRequired = false)]
        public string Password { get; set; }

        [DataMember(Name = "profileLink", IsRequired = false)]
        public string ProfileLink { get; set; }

        /// <summary>
        /// The wire name "authenticationCertificateName" maps to a file path, not a name.
        /// </summary>
        [DataMember(Name = "authenticationCertificateName", IsRequired = false)]
        public string AuthenticationCertificatePath { get; set; }

        [DataMember(Name = "authenticationCertificatePassword", IsRequired = false)]
        public string AuthenticationCertificatePassword { get; set; }

        [DataMember(Name = "localComputerCertificateName", IsRequired = false)]
        public string LocalComputerCertificateName { get; set; }
    }
}
