using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;
using System;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Each public lowercase method is exposed by name to a remote UI over JSON-RPC. Renaming a
    /// method or its parameters changes the wire contract the front end calls. Each method logs
    /// first, then runs the connection guards, then hands a contract to the contract logic, whose
    /// result is returned to the caller.
    /// </summary>
    public class EmpowerRpcService
    {
        readonly StatusProvider _statusProvider;
        readonly EmpowerIncomingContractLogic _incomingContractLogic;

        // Connection this service is associated with
        readonly bool _isMainConnection;
        readonly bool _isWeb;

        public EmpowerRpcService(
            StatusProvider statusProvider,
            EmpowerIncomingContractLogic incomingContractLogic,
            bool isMainConnection,
            bool isWeb)
        {
            _statusProvider = statusProvider;
            _incomingContractLogic = incomingContractLogic;

            _isMainConnection = isMainConnection;
            _isWeb = isWeb;
        }

        /// <summary>
        /// ready takes no guard, so any connection, main, secondary or web, can signal readiness.
        /// The defaults let a caller omit both arguments.
        /// </summary>
        public void ready(bool autoLogin = true, string storedSettingsBlob = null)
        {
            _statusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

            // The check reads the client type from app settings rather than the per-connection
            // _isWeb flag. Any stale login error is cleared whenever the app is a web client type,
            // and the result of that call is discarded.
            if (_statusProvider.AppSettings.ClientType == ClientType.Web)
            {
                _incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
            }
        }

        public object setDisplayName(string name)
        {
            Log.Debug($"setDisplayName with '{name}'");

            // Guards run before the contract is built. A refused call therefore reaches no
            // contract logic and changes no state.
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new SetDisplayNameContractLogic(new SetDisplayNameContract
            {
                Name = name
            }));
        }

        public object setProfile(string profile)
        {
            Log.Debug($"setProfile to '{profile}'");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new SetProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
        }

        public object removeProfile(string profile)
        {
            Log.Debug($"removeProfile '{profile}'");

            OnlyAllowMainConnection();
            // The call is refused on web even though OnlyAllowMainConnection lets web through.
            // Both checks are needed to limit this to the native main connection.
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
        }

        public object setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse(new SetAutoStartContractLogic(new SetAutoStartContract
            {
                AutoStart = autoStart
            }));
        }

        public object setAutoSaml(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new SetAutoSamlContractLogic(new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            }));
        }

        public object setKeepCredentials(bool enabled)
        {
            Log.Debug($"SetKeepCredentials to '{enabled}'");

            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract
            {
                KeepCredentials = enabled
            }));
        }

        public object setPinCaching(bool pinCaching)
        {
            Log.Debug($"SetPinCaching to '{pinCaching}'");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse(new SetPinCachingContractLogic(new SetPinCachingContract
            {
                PinCaching = pinCaching
            }));
        }

        public object verifyUserApproval()
        {
            Log.Debug("VerifyUserApproval");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }

        public object setProvidedUrl(string url)
        {
            Log.Debug($"SetProvidedUrl with '{url}'");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            // setProvidedUrl reuses SetMimeUrlContractLogic without setting AutoLogin, so the
            // contract's default for that field applies. setMimeUrl passes it explicitly.
            return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url
            }));
        }

        public object validateUrl(string url)
        {
            // The log text names SetMimeUrl, but this method builds a ValidateUrlContractLogic.
            Log.Debug($"SetMimeUrl with '{url}'");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(new UrlContract
            {
                Url = url
            }));
        }

        public object setMimeUrl(string url, bool autoLogin)
        {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url,
                AutoLogin = autoLogin
            }));
        }

        /// <summary>
        /// Locale carries no connection guard, so secondary and web connections may change it.
        /// </summary>
        public object setLocale(string locale)
        {
            Log.Debug($"setLocale to '{locale}'");
            
            return _incomingContractLogic.ContractResponse(new SetLocaleContractLogic(new SetLocaleContract
            {
                Locale = locale
            }));
        }

        public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            // Only the username is logged. The password is passed on in the contract and never
            // written to the log.
            Log.Debug($"LoginCredentials with username '{username}'");

            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe,
                UseStoredCredentials = useStoredCredentials
            }));
        }

        public object loginSaml()
        {
            Log.Debug("LoginSaml");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract()));
        }

        public object switchUserExternal()
        {
            Log.Debug("SwitchUserExternal");

            OnlyAllowMainConnection();
            // Switching user goes through the same SAML login logic, and differs only by the
            // SwitchUser flag.
            return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true }));
        }

        // Perform certificate login by thumbprint
        public object loginCertificate(string thumbprint)
        {
            Log.Debug("LoginCertificate");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract
            {
                Thumbprint = thumbprint,
            }));
        }

        public object loginCertificatePin(string pin)
        {
            // The PIN is not logged. Pin submission and cancellation share one contract logic, and
            // are told apart by Pin versus CancelPin.
            Log.Debug("LoginCertificatePin");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                Pin = pin,
            }));
        }

        public object loginCertificatePinCancel()
        {
            Log.Debug("LoginCertificatePinCancel");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                CancelPin = true,
            }));
        }

        public object loginCertificateRefresh()
        {
            Log.Debug("loginCertificateRefresh");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginCertificateRefreshLogic(new LoginCertificateContract
            {
                Refresh = true,
            }));
        }

        public object loginMfaCode(string pin)
        {
            Log.Debug("LoginMfaCode");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract
            {
                Pin = pin,
            }));
        }

        public object loginMfaFido2()
        {
            Log.Debug("LoginMfaFido2");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        public object loginMfaFido2Pin(string pin)
        {
            Log.Debug("LoginMFaFido2Pin");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract
            {
                Pin = pin,
            }));
        }

        public object loginMfaPush()
        {
            Log.Debug("LoginMfaPush");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
        }

        public object removeLoginError()
        {
            Log.Debug("removeLoginError");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        public object cancelLogin()
        {
            Log.Debug("CancelLogin");

            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Logout(false) ends the session, while quit calls Logout(true). The flag is the only
        /// difference between the two.
        /// </summary>
        public void logout()
        {
            Log.Debug("Logout");

            OnlyAllowMainConnection();

            _incomingContractLogic.Logout(false);
        }

        /// <summary>
        /// Suspend and resume are refused on web but allowed on any native connection, secondary
        /// ones included.
        /// </summary>
        public void suspend()
        {
            Log.Debug("Suspend");

            NotAllowedOnWeb();

            _incomingContractLogic.Suspend();
        }

        public void resume()
        {
            Log.Debug("Resume");

            NotAllowedOnWeb();

            _incomingContractLogic.Resume();
        }

        /// <summary>
        /// Quit is only accepted from the native main connection, since web and secondary callers
        /// are both refused.
        /// </summary>
        public void quit()
        {
            Log.Info("Quit request received from UI.");

            OnlyAllowMainConnection();
            NotAllowedOnWeb();

            _incomingContractLogic.Logout(true);
        }

        /// <summary>
        /// The respond* and user action methods carry no guards, so any connection, including
        /// secondary and web ones, may answer prompts by id.
        /// </summary>
        public object respondMotd(string id)
        {
            Log.Debug($"respondMotd with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMotdContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondUnsupportedShortcut(string id)
        {
            Log.Debug($"respondUnsupportedShortcut with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object activateUserAction(string id)
        {
            Log.Debug($"activateUserAction with id: {id}");

            return _incomingContractLogic.ContractResponse(new ActivateActionContractLogic(new UserActionContract
            {
                Id = id,
            }));
        }

        public object deactivateUserAction(string id)
        {
            Log.Debug($"deactivateUserAction with id: {id}");

            return _incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(new UserActionContract
            {
                Id = id,
            }));
        }

        public object respondMessage(string id)
        {
            Log.Debug($"RespondMessage with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMessageContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondReason(string id, string reason)
        {
            Log.Debug($"RespondReason with id:{id} and reason: {reason}");

            return _incomingContractLogic.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract
            {
                Id = id,
                Reason = reason
            }));
        }

        public object respondRenewCredentials(string id, string password)
        {
            // The password in the contract is kept out of the log, and only the id is written.
            Log.Debug($"RespondRenewCredentials with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            }));
        }

        public object respondRenewCertificate(string id)
        {
            Log.Debug($"RespondRenewCertificate with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondRenewExternal(string id)
        {
            Log.Debug($"RespondRenewExternal with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondRenewExternalContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondMfaCode(string id, string pin)
        {
            // The MFA pin is not logged.
            Log.Debug($"RespondMfaCode with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            }));
        }

        public object respondMfaFido2(string id)
        {
            Log.Debug($"RespondMfaFido2 with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondMfaFido2Pin(string id, string pin)
        {
            Log.Debug($"RespondMfaFido2Pin with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            }));
        }

        public object respondMfaPush(string id)
        {
            Log.Debug($"RespondMfaPush with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondMfaPushContractLogic(new UserActionContract
            {
                Id = id,
            }));
        }

        public object respondEnterPassword(string id, string password)
        {
            Log.Debug($"respondEnterPassword with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            }));
        }

        public object respondEnterPasswordCertificate(string id)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");

            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondEnterPasswordExternal(string id)
        {
            Log.Debug($"respondEnterPasswordExternal with id:{id}");

            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object respondClientUpdate(string id)
        {
            Log.Debug($"respondClientUpdate with id: {id}");

            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new RespondClientUpdateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object triggerUserActionBack(string id)
        {
            // The log names respondUserActionBack, while the RPC method is named
            // triggerUserActionBack.
            Log.Debug("respondUserActionBack");

            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new RespondUserActionBackLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object appTriggered(string id)
        {
            Log.Debug($"appTriggered with id: {id}");

            return _incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract
            {
                Id = id,
            }));
        }

        /// <summary>
        /// The id defaults to null, so a caller may cancel without naming an app. A null id is
        /// passed straight into the contract.
        /// </summary>
        public object appCancelled(string id = null)
        {
            Log.Debug($"respondAppCancelled with id: {id}");

            return _incomingContractLogic.ContractResponse(new AppCancelledContractLogic(new AppCancelledContract
            {
                Id = id,
            }));
        }

        public object systemInformation(
            string locale,
            string os,
            string deviceId,
            BrowserInformation browser,
            string host,
            string version = null
            )
        {
            // Browser and host are left out of this log line, although they are still passed in
            // the contract.
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");

            return _incomingContractLogic.ContractResponse(new SetSystemInformationContractLogic(new SetSystemInformationContract
            {
                Locale = locale,
                Os = os,
                DeviceId = deviceId,
                Browser = browser,
                Host = host,
                Version = version
            }));
        }
        /// <summary>
        /// This has no guard and returns nothing. Any connection may mark the introduction banner
        /// as shown.
        /// </summary>
        public void portalBannerShown()
        {
            Log.Debug("Portal introduction banner has been shown");
            _statusProvider.PortalIntroductionShown();
        }

        public void setNoIntroMessage()
        {
            Log.Debug("setNoIntroMessage received");
            // This always passes true. The RPC surface offers no way to set the flag back to
            // false.
            _statusProvider.SetNoIntroMessage(true);
        }

        private void NotAllowedOnWeb()
        {
            // Native clients always pass. A web connection is refused with error code -10 before
            // any contract logic runs, so the call has no effect.
            if (!_isWeb)
            {
                // Not a web client, allowed to continue
                return;
            }

            Log.Warn("Web Client attempted an API that is not allowed.");
            // The exception is thrown on the RPC server side, so StreamJsonRpc reports it to the
            // remote caller as an error response with code -10 rather than as a result object.
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }

        private void OnlyAllowMainConnection()
        {
            // Web connections pass this check even when they are not the main connection, so on
            // web only NotAllowedOnWeb restricts a call. A native secondary connection is refused
            // with error code -10.
            if (_isMainConnection || _isWeb)
            {
                // Only applies to native clients, don't restrict on web
                return;
            }

            Log.Warn("API requires main connection");
            // This uses the same -10 code as the web refusal, so a caller cannot tell the two
            // refusals apart by code, only by message.
            throw new LocalRpcException("API can only be called from main connection") { ErrorCode = -10 };
        }
    }
}
