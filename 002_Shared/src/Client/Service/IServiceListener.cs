using System;

namespace Shared.Client.Service
{
    /// <summary>
    /// Passes the SAML token that was received.
    /// </summary>
    public delegate void SamlTokenReceived(SamlTokenContract token);

    /// <summary>
    /// Passes the authorization code that was received.
    /// </summary>
    public delegate void AuthCodeReceived(string code);

    /// <summary>
    /// A local listener for the service.
    /// </summary>
    public interface IServiceListener : IDisposable
    {
        void Start();
        /// <summary>
        /// `killConnections` also drops the connections that are open.
        /// </summary>
        void Dispose(bool killConnections);
    }
}
