using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Connection state of the control channel.
    /// </summary>
    public enum Connection
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// A client bound to one gateway's control channel; Dispose must be called to release it.
    /// </summary>
    public interface IControlChannelClient : IControlChannelEvents, IDisposable
    {
        Connection Connection { get; }

        /// <summary>
        /// Starts the login asynchronously; the returned handler is polled for the outcome.
        /// </summary>
        IControlChannelRequestHandler BeginLogin(
            ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken
        );

        /// <summary>
        /// Starts a token push with the same three tokens that are sent at login.
        /// </summary>
        IControlChannelRequestHandler BeginUpdateTokens(
            ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken
        );
    }
}
