using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.DeviceClaims.Interfaces;


namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Client-side calls to the controller API; dispose it to release the underlying connection.
    /// </summary>
    public interface IControllerFetcher : IDisposable
    {
        /// <summary>
        /// Signs in through the given identity provider and returns authentication data that holds
        /// a claims token.
        /// </summary>
        AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);
        /// <summary>
        /// Returns a new claims token obtained from the existing one.
        /// </summary>
        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
        /// <summary>
        /// The untrusted claims token is optional and defaults to null.
        /// </summary>
        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null);
        /// <summary>
        /// Starts OTP enrollment during onboarding, before a claims token exists.
        /// </summary>
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
        /// <summary>
        /// Starts OTP enrollment for a user who is already signed in; the password is sent together
        /// with the request.
        /// </summary>
        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        /// <summary>
        /// `extraTimeout` is added to the normal request timeout; 0 keeps the default.
        /// </summary>
        AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0);
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
        /// <summary>
        /// Sends the public key to the controller to be signed and returns the signed certificate
        /// as a string.
        /// </summary>
        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
        string GetCaCertificate();
        string GetNextCaCertificate(ClaimsToken claimsToken);
        ProviderNameObject GetProviderByName(string name);
        ProviderNameObject GetProviderById(Guid id);
        /// <summary>
        /// Downloads only the scripts named in `scriptsToDownload`.
        /// </summary>
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    }
}
