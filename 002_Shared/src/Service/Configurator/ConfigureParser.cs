using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Exceptions;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configuratorManager;
        private readonly Setup _setup;
        public const string ProfileIdentifier = "profile";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        /// <summary>
        /// Each setting is parsed separately, and a failure in one does not stop the others.
        /// ParseControllerUrl must run before IdentityProviderName, because the out variable it
        /// sets is read by the next list entry.
        /// </summary>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            var customParameters = ConfiguratorParams.ParseFromContract(configurationContract);
            var parseResultContracts = new List<ParseResultContract>
            {
                ParseCredentials(customParameters.Username, customParameters.Password),
                ParseControllerUrl(customParameters.ControllerUrl,
                    out var identityProviderName),
                IdentityProviderName(identityProviderName),
                ParseAuthenticationCertificate(customParameters.AuthenticationCertificatePath,
                    customParameters.AuthenticationCertificatePassword),
                ParseLocalComputerCertificate(customParameters.LocalComputerCertificateName)
            };
            // A null entry means that parameter was missing from the request. Removing them means
            // an empty request returns an empty list.
            parseResultContracts.RemoveAll(contract => contract == null);
            return parseResultContracts;
        }

        /// <summary>
        /// The host is read before the profiles are removed, since RemoveCaCert needs it
        /// afterwards. It can be null when no profile is selected.
        /// </summary>
        public GenericContract RemoveConfig()
        {
            var host = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            _configuratorManager.RemoveProfiles();
            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveCaCert(host);
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveAuthenticationCertificateName();

            return new GenericContract()
            {
                Success = true
            };
        }

        /// <summary>
        /// When ignoreAuthenticationParameters is true, only the URL and provider entries are
        /// returned. The credential and certificate entries are left out entirely.
        /// </summary>
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            var result =
                new List<ConfigurationInformationContract>
                {
                    GetControllerUrlResponse(),
                    GetProviderResponse()
                };

            if (!ignoreAuthenticationParameters)
            {
                result.Add(GetCredentialsResponse());
                result.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract()
            {
                Configs = result
            };
        }

        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var controllerUrlContract =
                new ConfigurationInformationContract()
                {
                    Identifier = ProfileIdentifier,
                    Configured = false,
                    Response = "Controller URL is not configured"
                };

            // The selected profile is checked first. The URL from the configurator manager is the
            // fallback when no profile is active yet.
            var host = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            if (string.IsNullOrEmpty(host))
            {
                host = _configuratorManager.ControllerUrl?.Host;
                if (string.IsNullOrEmpty(host))
                {
                    return controllerUrlContract;
                }
            }

            controllerUrlContract.Configured = true;
            controllerUrlContract.Response = "Controller URL is set to '" + host + "'";
            controllerUrlContract.Value = host;

            return controllerUrlContract;
        }

        public ConfigurationInformationContract GetProviderResponse()
        {
            var identityProviderContract =
                new ConfigurationInformationContract()
                {
                    Identifier = ProviderIdentifier,
                    Configured = false,
                    Response = "Identity provider is not configured"
                };

            var identityProviderName = _setup.SelectedProfile?.IdentityProvider?.Name;
            if (string.IsNullOrEmpty(identityProviderName))
            {
                return identityProviderContract;
            }

            identityProviderContract.Configured = true;
            identityProviderContract.Response = "Identity provider is set to '" + identityProviderName + "'";
            identityProviderContract.Value = identityProviderName;

            return identityProviderContract;
        }

        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var credentialsConfigured =
                new ConfigurationInformationContract()
                {
                    Identifier = CredentialsIdentifier, Configured = false
                };

            var credentials = _configuratorManager.GetCredentials();
            // Four cases: both empty, both set (the only one that counts as configured), username
            // only, and password only. Password only falls through to the last return with an
            // empty Response.
            if (credentials == null || ((string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))))
            {
                credentialsConfigured.Response = "Neither username nor password is configured";
                return credentialsConfigured;
            }

            if(!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                credentialsConfigured.Configured = true;
                credentialsConfigured.Response = "Username is set to '" + credentials.Username + "' and password exists";
                return credentialsConfigured;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                credentialsConfigured.Response = "Username is set to '" + credentials.Username + "' but no password exists";
                return credentialsConfigured;
            }

            return credentialsConfigured;
        }

        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var authenticationCertificateConfigured =
                new ConfigurationInformationContract()
                {
                    Identifier = AuthenticationCertificateIdentifier,
                    Configured = false,
                    Response = "Authentication certificate is not configured"
                };

            var authenticationCertificateName = _configuratorManager.PreferredAuthenticationCertificateName;

            // A stored name alone is not enough; the certificate itself must also be retrievable.
            if (string.IsNullOrEmpty(authenticationCertificateName) || _configuratorManager.GetAuthenticationCert() == null)
            {
                return authenticationCertificateConfigured;
            }

            authenticationCertificateConfigured.Configured = true;
            authenticationCertificateConfigured.Value = authenticationCertificateName;
            authenticationCertificateConfigured.Response = "Authentication certificate with name '" + authenticationCertificateName + "' is configured";
            return authenticationCertificateConfigured;
        }

        private ParseResultContract ParseCredentials(string username, string password)
        {
            bool usernameEmpty = string.IsNullOrEmpty(username);
            bool passwordEmpty = string.IsNullOrEmpty(password);
            // Both empty means "not provided" and returns null. Exactly one empty is reported as
            // an error, and nothing is stored.
            if (usernameEmpty && passwordEmpty)
            {
                Log.Debug("Username and password missing");
                return null;
            }

            if (usernameEmpty || passwordEmpty)
            {
                return
                    new ParseResultContract { Success = false, Response = "Both username and password parameter are required to set credentials" };
            }

            var credentials = new Credentials(username, password);
            _configuratorManager.StoreCredentials(credentials);
            return
                new ParseResultContract { Success = true, Response = "Credentials for username '" + username + "' set" };
        }

        /// <summary>
        /// identityProviderName is set to null first so that every path assigns the out parameter.
        /// It is only set to a real value after validation succeeds.
        /// </summary>
        private ParseResultContract ParseControllerUrl(string controllerUrl, out string identityProviderName)
        {
            identityProviderName = null;
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }

            try
            {
                var validatedControllerUrl = UrlFormatter.ValidateControllerUrl(controllerUrl, out UrlConfigContract urlConfig);
                // Existing profiles are removed only after validation succeeds, so an invalid URL
                // leaves the current configuration untouched. The stored Uri is the raw input, but
                // the response shows the validated host.
                _configuratorManager.RemoveProfiles();
                identityProviderName = urlConfig.IdentityProviderName;
                _configuratorManager.ControllerUrl = new Uri(controllerUrl);
                return new ParseResultContract { Success = true, Response = "Controller URL is set to '" + validatedControllerUrl.Host + "'" };
            }
            catch (UrlException e)
            {
                return new ParseResultContract { Success = false, Response = e.Message };
            }
        }

        private ParseResultContract IdentityProviderName(string identityProviderName)
        {
            if (string.IsNullOrEmpty(identityProviderName))
            {
                Log.Debug("Identity Provider Name missing");
                return null;
            }

            return
                new ParseResultContract { Success = true, Response = "Identity Provider is set to '" + identityProviderName + "'" };
        }

        private ParseResultContract ParseAuthenticationCertificate(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");
                return null;
            }

            if (!System.IO.File.Exists(authenticationCertificatePath))
            {
                return
                    new ParseResultContract { Success = false, Response = "Could not locate certificate for path '" + authenticationCertificatePath + "'" };
            }

            try
            {
                // A bad password or an unreadable file shows up as a CryptographicException and is
                // reported as a failed result. The file's existence is checked first so a missing
                // path gets its own message.
                var authenticationCertificateName = _configuratorManager.StoreAuthenticationCert(
                    authenticationCertificatePath,
                    authenticationCertificatePassword);

                _configuratorManager.PreferredAuthenticationCertificateName = authenticationCertificateName;
                // A file certificate turns off the local computer store. Because the
                // local-computer parse runs after this one, sending both in one request leaves the
                // store setting on.
                _configuratorManager.UseLocalComputerCertificateStore = false;

                return
                    new ParseResultContract { Success = true, Response = "Authentication certificate is set to '" + authenticationCertificateName + "'" };
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Warn("Failed to store Authentication certificate.");
                return
                    new ParseResultContract { Success = false, Response = e.Message };
            }
        }

        private ParseResultContract ParseLocalComputerCertificate(string localComputerCertificateName)
        {
            if (string.IsNullOrEmpty(localComputerCertificateName))
            {
                Log.Debug("Local Machine certificate name is missing");
                return null;
            }

            var localComputerCertificates = _configuratorManager.GetLocalComputerCertificates();
            // Names are compared exactly, case included. On failure, the available certificates
            // are listed to help the caller choose one.
            if (!localComputerCertificates.Exists(cert => cert.Name == localComputerCertificateName))
            {
                return
                    new ParseResultContract
                    {
                        Success = false,
                        Response = "Authentication certificate '" + localComputerCertificateName +
                                   "' could not be found in local computer certificate store. " +
                                   "Certificates available for authentication: " + String.Join(", ",
                                       localComputerCertificates.Select(cert => $"[{cert}]"))
                    };
            }

            _configuratorManager.UseLocalComputerCertificateStore = true;
            _configuratorManager.PreferredAuthenticationCertificateName = localComputerCertificateName;
            return new ParseResultContract { Success = true, Response = "Authentication certificate is set to '" + localComputerCertificateName + "' in local computer certificate store" };
        }
    }
}
