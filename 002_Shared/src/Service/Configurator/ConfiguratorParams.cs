using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// A flat copy of the configuration request. ControllerUrl is taken from the contract's
    /// ProfileLink.
    /// </summary>
    public struct ConfiguratorParams
    {
        public string ControllerUrl;

        public string Username;

        public string Password;

        public string AuthenticationCertificatePath;

        public string AuthenticationCertificatePassword;

        public string LocalComputerCertificateName;

        /// <summary>
        /// The contract must not be null. Unset fields stay null and are skipped later as "not
        /// provided".
        /// </summary>
        public static ConfiguratorParams ParseFromContract(ConfigurationContract contract)
        {
            return
                new ConfiguratorParams()
                {
                    ControllerUrl = contract.ProfileLink,
                    Password = contract.Password,
                    Username = contract.Username,
                    AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                    AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
                    LocalComputerCertificateName = contract.LocalComputerCertificateName
                };
        }
    }
}
