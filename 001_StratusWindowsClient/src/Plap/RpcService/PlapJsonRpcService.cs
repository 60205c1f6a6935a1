using System.Threading.Tasks;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using StreamJsonRpc;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Windows.Shared.Ldap;

namespace Stratus.WindowsClient.Plap.RpcService
{
    internal class PlapJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;
        private readonly IPlapSessionConsumer _plapSessionConsumer;

        /// <summary>
        /// This holds the state of the background reachability check between calls to
        /// check-ldap-connection.
        /// </summary>
        private Task<bool> _checkLdapTask;
        /// <summary>
        /// This is set by request-login and reset by request-initialize, so it stays null until the
        /// first login after an initialization.
        /// </summary>
        private string _domain;
        
        public PlapJsonRpcService(PlapLoginHandler plapLoginHandler, ConfigureParser configureParser, IPlapSessionConsumer plapSessionConsumer) : base(configureParser, plapLoginHandler)
        {
            _plapLoginHandler = plapLoginHandler;
            _configureParser = configureParser;
            _plapSessionConsumer = plapSessionConsumer;
            IgnoreAuthenticationParameters = true;
        }

        [JsonRpcMethod("check-config")]
        public GenericContract CheckConfig()
        {
            Log.Info("Received request to check config");

            // Setup counts as checked only if both the controller URL and the provider are
            // configured. One of them alone gives false.
            bool success = _configureParser.GetControllerUrlResponse().Configured &&
                           _configureParser.GetProviderResponse().Configured;

            return new GenericContract
            {
                Success = success
            };
        }

        [JsonRpcMethod("request-initialize")]
        public StatusResponseContract RequestInitialize(string username, string domain)
        {
            Log.Info("Received request to initialize");

            // Clear current domain when a initialization is requester
            _domain = null;
            
            var initializeStatus = _plapLoginHandler.Initialize(username, domain, _plapSessionConsumer.PlapUser, _plapSessionConsumer.UserPlapSessionIsActive);
            return new StatusResponseContract { Status = initializeStatus.ToString() };
        }

        [JsonRpcMethod("check-initialize")]
        public StatusResponseContract CheckInitialize(string username, string domain)
        {
            Log.Info("Received request to check if service is initialized");
            
            var initializeStatus = _plapLoginHandler.IsInitialized();
            return new StatusResponseContract {Status = initializeStatus.ToString()};
        }

        [JsonRpcMethod("request-login")]
        public GenericContract RequestLogin(string username, string domain, string password)
        {
            Log.Info("Received login request for '" + username + "'");

            GenericContract response = new GenericContract {Success = false};
            
            // Set current domain when a login is requester
            _domain = domain;
            
            // When a session is already active, the login is not forwarded and Success stays
            // false. The domain set above is still kept for LDAP checks.
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return response;
            }
            
            // The session consumer records the user before the login handler runs, so it holds the
            // user even if the login fails.
            _plapSessionConsumer.LoggedInPlapUser(username, domain);
            response.Success = _plapLoginHandler.Login(new Credentials(username, password));
            return response;
        }

        [JsonRpcMethod("request-onboarding")]
        public GenericContract RequestOnboarding(string pin)
        {
            var result = _plapLoginHandler.Onboard(pin);
            return new GenericContract {Success = result};
        }

        [JsonRpcMethod("get-login-status")]
        public LoginContract GetLoginStatus()
        {
            Log.Info("Received request to get login status");
            return _plapLoginHandler.GetPlapLoginContract();
        }

        [JsonRpcMethod("check-ldap-connection")]
        public GenericContract CheckLdapConnection(bool forceKill)
        {
            Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");
            
            if (forceKill)
            {
                Log.Info("Stop any ongoing LDAP check");
                // Task.Dispose throws on a task that has not completed, so a running check is only
                // dropped here and keeps running in the background; its result is never read.
                if (_checkLdapTask != null && _checkLdapTask.IsCompleted)
                    _checkLdapTask.Dispose();
                _checkLdapTask = null;
            }

            // A new check starts only when none exists or the last one finished with false. A
            // running check is left alone, and a successful result is kept, so later calls return
            // true without querying again.
            if (_checkLdapTask == null || (_checkLdapTask.IsCompleted && !_checkLdapTask.Result))
            {
                Log.Info("Start a new LDAP check");
                // The lambda reads _domain when the task runs, not when it is created. A
                // request-initialize or request-login arriving in between changes which domain is
                // checked.
                _checkLdapTask = Task.Run(() => Queries.IsConnected(_domain));
            }

            // This never waits for the check. It returns false while the check is still running,
            // so the caller has to poll until true comes back.
            return new GenericContract {Success = _checkLdapTask.IsCompleted && _checkLdapTask.Result};
        }

        protected override StatusResponseContract GetStatusImpl(StatusContract incomingContract)
        {
            Log.Info("Received request to get status");

            var status = new StatusResponseContract { Status = _plapLoginHandler.PlapStatus };
            // Errors is always a list, empty when there is no setup error, so callers never
            // receive null.
            status.Errors = _plapLoginHandler.SetupError != null ?
                new System.Collections.Generic.List<string> { _plapLoginHandler.SetupError } : new System.Collections.Generic.List<string>();
            
            return status;
        }

        [JsonRpcMethod("request-logout")]
        public GenericContract RequestLogout()
        {
            Log.Info("Received request to logout");
            
            GenericContract response = new GenericContract {Success = false};
            if (_plapSessionConsumer.UserPlapSessionIsActive)
            {
                Log.Info("User is already logged in, skipping action");
                return response;
            }
            
            _plapSessionConsumer.LoggedOutPlapUser();
            response.Success = _plapLoginHandler.RequestLogout();
            return response;
        }

        protected override void Logout()
        {
            _plapLoginHandler.RequestLogout();
        }
    }
}
