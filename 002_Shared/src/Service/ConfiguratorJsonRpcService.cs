using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service
{
    /// <summary>
    /// JSON-RPC configuration endpoints; every changing call is refused while the config handler is
    /// suspended.
    /// </summary>
    public abstract class ConfiguratorJsonRpcService
    {
        private const string SuspendedMessage = "Client is suspended due to Full Client currently running.";
        private static readonly GenericContract SuspendedContract = new GenericContract { Success = false, Error = SuspendedMessage };
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;
        /// <summary>
        /// Passed to GetConfig to control whether authentication parameters are ignored.
        /// </summary>
        protected bool IgnoreAuthenticationParameters;

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig()
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }

        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig()
        {
            if (_configHandler.Suspended)
            {
                return SuspendedContract;
            }
            Log.Info("Received request to remove config");
            var result = _configureParser.RemoveConfig();
            // Reloading also logs out, so a removed configuration cannot keep an old session
            // alive.
            ReloadService();
            return result;
        }


        [JsonRpcMethod("send-config")]
        public ConfigurationResponseContract SendConfig(JToken configurationObject)
        {
            // The refusal comes back as a failed result inside the normal response shape, so
            // callers read it like any parse failure.
            if(_configHandler.Suspended)
            {
                return new ConfigurationResponseContract()
                {
                    Success = false,
                    Results = new List<ParseResultContract>()
                    {
                        new ParseResultContract()
                        {
                            Success = false,
                            Response = SuspendedMessage
                        }
                    }
                };
            }
            Log.Info("Received requested configuration");

            var parsedConfig = configurationObject.ToObject<ConfigurationContract>();

            var results = _configureParser.ParseConfigureParams(parsedConfig);

            ReloadService();
            return new ConfigurationResponseContract()
            {
                Success = results.Any(result => result.Success),
                Results = results
            };
        }

        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload()
        {
            if (_configHandler.Suspended)
            {
                return SuspendedContract;
            }
            Log.Info("Received reload request");
            ReloadService();
            return new GenericContract() { Success = true };
        }

        /// <summary>
        /// Order matters: the new configuration is loaded before logout, so any later login uses
        /// it.
        /// </summary>
        private void ReloadService()
        {
            _configHandler.Reload();
            Logout();
        }

        [JsonRpcMethod("get-status")]
        public StatusResponseContract GetStatus(JToken contract = null)
        {
            Log.Info($"Received requested status '{contract}'");

            // A missing status request is passed on as null.
            return GetStatusImpl(contract?.ToObject<StatusContract>());
        }

        /// <summary>
        /// StreamJsonRpc calls public methods only, so the protected Logout is reached through this.
        /// </summary>
        [JsonRpcMethod("logout")]
        public void LogoutRequest() => Logout();

        protected abstract void Logout();

        // Compatibility methods for API v1
        [JsonRpcMethod("get_config")]
        public StoredConfigurationContract GetConfigCompat()
            => GetConfig();

        [JsonRpcMethod("remove_config")]
        public GenericContract RemoveConfigCompat()
            => RemoveConfig();

        [JsonRpcMethod("send_config")]
        public ConfigurationResponseContract SendConfigCompat(JToken configurationObject)
            => SendConfig(configurationObject);


        [JsonRpcMethod("request_reload")]
        public GenericContract RequestReloadCompat()
            => RequestReload();

        [JsonRpcMethod("get_status")]
        public StatusResponseContract GetStatusCompat(JToken contract = null)
            => GetStatus(contract);

        protected abstract StatusResponseContract GetStatusImpl(StatusContract statusContract);
    }
}
