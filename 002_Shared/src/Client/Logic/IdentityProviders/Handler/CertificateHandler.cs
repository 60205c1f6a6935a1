using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// The token of a certificate provider is data signed with the user's certificate. A provider
    /// made from the controller's answer has no certificate yet; the stored one that the provider's
    /// priorities rank first is taken.
    /// </summary>
    public class CertificateHandler : ProviderHandler
    {
        private readonly CertificateProvider _provider;
        private readonly ISecureStorage _secureStorage;

        public CertificateHandler(CertificateProvider provider, ISecureStorage secureStorage) : base(provider)
        {
            _provider = provider;
            _secureStorage = secureStorage;
        }

        /// <summary>
        /// The data is signed when the sign-in contract is made; a selected certificate is enough.
        /// </summary>
        public override bool RenewToken(Action onTokenReceived, bool switchUser = false)
        {
            SelectCertificate();
            return _provider.SecureCertificate != null;
        }

        public override IUserAction CreateEnterPasswordAction(string actionId, string message, RemedyProperties remedyProperties, string groupId)
        {
            SelectCertificate();
            var storedPin = _provider.SecureCertificate?.FetchCertificatePin()?.ToSystemString();
            return new EnterPasswordCertificateAction(actionId, message, remedyProperties, storedPin,
                pin => _provider.CreateSignedData(string.IsNullOrEmpty(pin) ? null : pin.ToSecureString()), groupId);
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCertificateAction(_provider.Name);
        }

        private void SelectCertificate()
        {
            if (_provider.SecureCertificate != null)
            {
                return;
            }

            var certificates = _secureStorage.FetchAuthenticationCertificates();
            _provider.SecureCertificate = certificates.GetFirstPrioritizedCertificate(_provider.CertificatePriorities ?? new List<CertificatePrioritiesContract>()) ?? certificates.FirstOrDefault();
        }
    }
}
