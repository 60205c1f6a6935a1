using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's REST API (version 4, named in the Accept header): every path and verb the
    /// client uses is listed here. Calls made with a claims token send it as
    /// "Authorization: Bearer &lt;token&gt;". A 406 answer becomes a
    /// ControllerApiVersionIncompatibleException; other error statuses stay the HttpException the
    /// fetcher throws.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        public const string CaCertificatePath = "/api/certificates/ca";
        public const string NextCaCertificatePath = "/api/certificates/ca/next";
        public const string VpnCertificatePath = "/api/certificates/vpn";
        public const string IdentityProvidersPath = "/api/identity-providers";
        public const string AuthenticationPath = "/api/authentication";
        public const string RefreshPath = "/api/authentication/refresh";
        public const string OnBoardingOtpSeedPath = "/api/authentication/otp/seed";
        public const string OnBoardingOtpPath = "/api/authentication/otp";
        public const string EntitlementsPath = "/api/entitlements";
        public const string OtpSeedPath = "/api/otp/seed";
        public const string OtpPath = "/api/otp";
        public const string PasswordPath = "/api/password";
        public const string DeviceScriptsPath = "/api/device-scripts";

        private readonly IRestFetcher _fetcher;

        public ControllerFetcher(IRestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public void Dispose()
        {
            _fetcher.Dispose();
        }

        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            var login = CreateLoginContract(provider, deviceInfo);
            login.OnBoardingCookie = onBoardingCookie;
            return ToAuthenticationData(Request<AuthenticationResponseContract, LoginContract>(HttpMethod.Post, AuthenticationPath, login, claimsToken));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            return ToClaimsToken(Request<AuthenticationResponseContract, object>(HttpMethod.Post, RefreshPath, null, claimsToken));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            var tokens = new AuthTokenContract
            {
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken)
            };
            var response = Request<AuthorizationResponseContract, AuthTokenContract>(HttpMethod.Post, EntitlementsPath, tokens, claimsToken);

            var entitlementTokens = (response.Sites ?? new List<SiteInfoContract>()).Select(TokenParser.ParseEntitlementToken).ToList();
            return new AuthorizationData(
                entitlementTokens,
                entitlementTokens.Select(token => token.SiteEntitlements).ToList(),
                response.RingfenceRules ?? new List<RingfenceRuleContract>(),
                response.TamperProofing,
                response.ClientUpdateUrl,
                response.ProxyAutoConfig?.Url,
                response.ProxyAutoConfig?.Persist ?? false,
                response.TrustedNetworkCheck?.DnsSuffix,
                response.MessageOfTheDay,
                string.IsNullOrEmpty(response.ClaimsToken) ? null : TokenParser.ParseClaimsToken(response.ClaimsToken),
                ToClientSettings(response.ClientSettings),
                response.DnsSettings ?? new List<DnsSettingsContract>());
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var login = CreateLoginContract(provider, deviceInfo);
            return ToOtpSeed(Request<OtpInitializationResponseContract, LoginContract>(HttpMethod.Post, OnBoardingOtpSeedPath, login, null));
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            var seedRequest = new OtpInitializeRequestContract { UserPassword = password, ProviderId = providerId.ToString() };
            return ToOtpSeed(Request<OtpInitializationResponseContract, OtpInitializeRequestContract>(HttpMethod.Post, OtpSeedPath, seedRequest, claimsToken));
        }

        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0)
        {
            var login = CreateLoginContract(provider, deviceInfo);
            login.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };
            return ToAuthenticationData(Request<AuthenticationResponseContract, LoginContract>(HttpMethod.Post, OnBoardingOtpPath, login, claimsToken, extraTimeout));
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            var otp = info.State == null ? new OtpContract() : new RadiusOtpContract { State = info.State };
            otp.Otp = info.Otp;
            otp.ClaimSuffix = info.RemedyProperties?.ClaimSuffix;
            otp.ProviderId = info.RemedyProperties?.ProviderId ?? Guid.Empty;
            return ToClaimsToken(Request<AuthenticationResponseContract, OtpContract>(HttpMethod.Post, OtpPath, otp, claimsToken, info.Timeout));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            var providerId = info.RemedyProperties?.ProviderId ?? Guid.Empty;
            var password = new EnterPasswordContract
            {
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                Password = info.Password,
                SignedData = info.SignedData,
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                ProviderId = providerId == Guid.Empty ? null : providerId.ToString()
            };
            return ToClaimsToken(Request<AuthenticationResponseContract, EnterPasswordContract>(HttpMethod.Post, PasswordPath, password, claimsToken));
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            var key = new PublicKeyContract { PublicKey = publicKey };
            return Request<CertificateContract, PublicKeyContract>(HttpMethod.Post, VpnCertificatePath, key, claimsToken).Certificate;
        }

        public string GetCaCertificate()
        {
            return Request<CertificateContract, object>(HttpMethod.Get, CaCertificatePath, null, null).Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return Request<CertificateContract, object>(HttpMethod.Get, NextCaCertificatePath, null, claimsToken).Certificate;
        }

        /// <summary>
        /// Null when the controller has no provider of that exact name.
        /// </summary>
        public ProviderNameObject GetProviderByName(string name)
        {
            var providers = Request<ProviderNamesContract, object>(HttpMethod.Get, IdentityProvidersPath, null, null);
            return providers.Data?.FirstOrDefault(provider => provider.Name == name);
        }

        /// <summary>
        /// Null when the controller answers 404.
        /// </summary>
        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                return Request<ProviderNameObject, object>(HttpMethod.Get, $"{IdentityProvidersPath}/{id}", null, null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            var files = Request<DeviceScriptFilesContract, List<string>>(HttpMethod.Post, DeviceScriptsPath, scriptsToDownload.ToList(), claimsToken);
            return files.Data ?? new List<DeviceScriptFileContract>();
        }

        private TReturn Request<TReturn, TParameter>(HttpMethod method, string path, TParameter body, ClaimsToken claimsToken, int extraTimeout = 0)
            where TReturn : new()
        {
            var headers = claimsToken == null
                ? new object[] { method }
                : new object[] { method, "Authorization: Bearer " + claimsToken.Token };
            try
            {
                return _fetcher.Fetch<TReturn, TParameter>(path, body, headers, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                NotAcceptableRestErrorContract versions = null;
                try
                {
                    versions = NotAcceptableRestErrorContract.FromBody(e.Body);
                }
                catch (FormatException)
                {
                }
                throw new ControllerApiVersionIncompatibleException(e.Message, e, versions ?? new NotAcceptableRestErrorContract());
            }
        }

        private static LoginContract CreateLoginContract(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            return provider.CreateAuthenticationContract(deviceInfo)
                   ?? throw new ArgumentException($"Identity provider '{provider.Name}' has nothing to sign in with.");
        }

        private static ClaimsToken ToClaimsToken(AuthenticationResponseContract response)
        {
            return TokenParser.ParseClaimsToken(response.ClaimsToken);
        }

        private static AuthenticationData ToAuthenticationData(AuthenticationResponseContract response)
        {
            return new AuthenticationData(
                ToClaimsToken(response),
                response.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                response.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                response.OnBoardingCookie,
                response.DnsServers ?? new List<string>(),
                response.DnsSearchDomains ?? new List<string>(),
                response.BlockLocalDnsRequests,
                response.EnforceWindowsNetworkProfileAsDomain,
                response.PasswordWarning,
                response.InactivityTimeoutMinutes);
        }

        /// <summary>
        /// The seed type names are "push", "fido2" and "radius" (any case); any other type is a
        /// code seed, with a secret to enrol when the controller sends one.
        /// </summary>
        private static IOtpSeed ToOtpSeed(OtpInitializationResponseContract seed)
        {
            switch (seed.Type?.ToLowerInvariant())
            {
                case "push":
                    return new PushOtp(seed.SendPassword, seed.Timeout);
                case "fido2":
                    return new FIDO2Otp(seed.Challenge, seed.IsRegistrationFlow);
                case "radius":
                    return new RadiusChallenge(seed.ResponseMessage, seed.State, seed.Timeout, seed.InputType);
                default:
                    return string.IsNullOrEmpty(seed.Secret)
                        ? new NoSeed(seed.InputType)
                        : new SecretOtp(seed.Secret, seed.Barcode, seed.OtpAuthUrl, seed.InputType);
            }
        }

        /// <summary>
        /// Each setting is the name of a member (any case); a missing or unknown one is the
        /// first member, Show, which leaves the choice to the user.
        /// </summary>
        private static ControllerDefinedClientSettings ToClientSettings(ClientSettingsContract settings)
        {
            if (settings == null)
            {
                return null;
            }
            return new ControllerDefinedClientSettings
            {
                ListEntitlements = ParseSetting<ShowOrHide>(settings.EntitlementsList),
                AttentionLevel = ParseSetting<AttentionLevelSetting>(settings.AttentionLevel),
                AutoStart = ParseSetting<Toggle>(settings.AutoStart),
                ShowAddAndRemoveProfiles = ParseSetting<ShowOrHide>(settings.AddRemoveProfiles),
                SamlAutoSignIn = ParseSetting<Toggle>(settings.SamlAutoSignIn),
                KeepMeSignedIn = ParseSetting<Toggle>(settings.KeepMeSignedIn),
                Quit = ParseSetting<ShowOrHide>(settings.Quit),
                SignOut = ParseSetting<ShowOrHide>(settings.SignOut),
                SuspendAndResume = ParseSetting<ShowOrHide>(settings.Suspend)
            };
        }

        private static T ParseSetting<T>(string value) where T : struct
        {
            return Enum.TryParse(value, true, out T setting) ? setting : default;
        }
    }
}
