using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    /// <summary>
    /// Builds the view data of a model for the UI: the setup for the setup view, the login form on
    /// screen for the login view, and sites, prompts, app shortcuts and entitlements for the
    /// connection views. Each carries the setup it was given.
    /// </summary>
    public class ViewContractParser
    {
        private readonly Setup _setup;

        public ViewContractParser(Setup setup)
        {
            _setup = setup;
        }

        public object GetViewData(IViewAction viewAction, ModelData model)
        {
            var setup = EmpowerOutgoingContractLogic.CreateSetupContract(_setup);
            switch (model.View)
            {
                case ModelViewType.Setup:
                    return new SetupDataContract { Setup = setup };
                case ModelViewType.Login:
                    return new LoginDataContract
                    {
                        Setup = setup,
                        LoginView = CreateLoginView(viewAction),
                        Mfa = CreateMfa(viewAction as OnBoardingOtpAction)
                    };
                default:
                    return new ConnectedDataContract
                    {
                        Sites = OrEmpty(model.Sites).Select(site => new SitesDataContract
                        {
                            Name = site.Name,
                            ShortName = site.ShortName,
                            Description = site.Description,
                            Gateway = site.Gateway,
                            Connected = site.Connected,
                            EntitlementCount = site.EntitlementCount
                        }).ToList(),
                        UserActions = OrEmpty(model.UserActions).Select(CreateUserAction).ToList(),
                        AppShortcuts = OrEmpty(model.AppShortcuts).Select(CreateAppShortcut).ToList(),
                        Entitlements = OrEmpty(model.SiteEntitlements).SelectMany(CreateEntitlements).ToList(),
                        Setup = setup
                    };
            }
        }

        private static LoginViewContract CreateLoginView(IViewAction viewAction)
        {
            var contract = new LoginViewContract
            {
                LogoutMessage = Text((viewAction as IAction)?.LogoutErrorMessage),
                ErrorMessage = Text(viewAction?.GetErrorMessage())
            };

            if (viewAction is AuthenticationLoginAction authentication)
            {
                contract.RememberMe = authentication.RememberMe;
                contract.UseStoredCredentials = authentication.UseStoredCredentials;
            }

            switch (viewAction)
            {
                case CredentialsLoginAction credentials:
                    contract.Type = "credentials";
                    contract.Username = credentials.Username;
                    break;
                case CertificateLoginAction certificate:
                    contract.Type = "certificate";
                    contract.CertificateLogin = new CertificateLoginContract
                    {
                        Certificates = certificate.Certificates?.Select(CreateCertificate).ToList(),
                        SelectedCertificate = certificate.SelectedCertificate == null ? null : CreateCertificate(certificate.SelectedCertificate),
                        RequirePin = certificate.ShowPinUi
                    };
                    break;
                case ExternalLoginAction external:
                    contract.Type = "external";
                    contract.Username = external.Username;
                    contract.Provider = external.Provider;
                    contract.ExternalProcessing = external.LoginInProgress;
                    contract.ExternalErrorMessage = Text(external.GetErrorMessage());
                    break;
                case OnBoardingOtpAction otp:
                    contract.Type = otp.FIDO2 ? (otp.FIDO2PinRequired ? "mfaFido2Pin" : "mfaFido2") : otp.Push ? "mfaPush" : "mfaCode";
                    break;
            }

            return contract;
        }

        private static MfaContract CreateMfa(OnBoardingOtpAction otp)
        {
            if (otp == null)
            {
                return null;
            }

            return new MfaContract
            {
                OtpMessage = otp.Message,
                OtpBarcode = otp.Barcode,
                OtpSecret = otp.Secret,
                OtpAuthUrl = otp.OtpAuthUrl,
                InputType = otp.InputType
            };
        }

        private static CertificateContract CreateCertificate(SecureCertificate certificate) => new CertificateContract
        {
            Thumbprint = certificate.Id,
            Name = certificate.Name,
            Issuer = certificate.Issuer,
            SubjectAlternativeName = certificate.SubjectAlternativeName,
            ValidFrom = certificate.ValidFrom.ToString("o"),
            ValidTo = certificate.ValidTo.ToString("o"),
            HasPriority = certificate.HasPriority
        };

        private static UserActionDataContract CreateUserAction(IUserAction action)
        {
            var contract = new UserActionDataContract
            {
                Id = action.Id,
                Type = action.Type,
                Message = action.Message,
                Source = action.Source,
                Error = Text(action.GetErrorMessages()?.FirstOrDefault(ErrorMessage.HasError)),
                Processing = action.Processing,
                Initializing = action.Initializing,
                ShowSuccessfulCheck = action.ShowSuccessfulCheck,
                ShowFullscreen = action.ShowFullscreen,
                NotSupported = action.NotSupported,
                Dismissable = action.Dismissable,
                Prioritized = action.Prioritized,
                GroupIds = action.GroupIds
            };

            switch (action)
            {
                case OtpAction otp:
                    contract.InputType = otp.InputType;
                    contract.Secret = otp.Secret;
                    contract.Barcode = otp.Barcode;
                    contract.OtpUrl = otp.OtpUrl;
                    contract.Timeout = otp.Timeout;
                    contract.ExtraError = Text(otp.ExtraErrorMessage);
                    break;
                case NewClientUpdateAction update:
                    contract.UpdateLink = update.UpdateLink;
                    contract.IsDownloading = update.IsDownloading;
                    break;
                case PasswordExpirationAction expiration:
                    contract.ExpirationTimestamp = expiration.ExpirationTimestamp;
                    break;
                case RenewUserAction renew:
                    contract.Name = renew.Name;
                    break;
                case EnterPasswordExternalAction external:
                    contract.Name = external.Name;
                    break;
                case EnterPasswordSamlAction saml:
                    contract.Name = saml.Name;
                    break;
            }

            return contract;
        }

        private static AppShortcutContract CreateAppShortcut(AppShortcut shortcut) => new AppShortcutContract
        {
            Id = shortcut.Id,
            Name = shortcut.Name,
            EntitlementName = shortcut.EntitlementName,
            SiteName = shortcut.SiteName,
            SiteShortName = shortcut.SiteShortName,
            Description = shortcut.Description,
            BlockedDescription = shortcut.BlockedDescription,
            Uri = shortcut.Uri,
            ColorCode = shortcut.IconColor,
            IsAvailable = shortcut.IsAvailable,
            IsConnecting = shortcut.IsConnected,
            Remedies = shortcut.Remedies?.Select(remedy => new AppShortcutRemedyContract
            {
                Name = remedy.Name,
                Type = remedy.Type,
                Active = remedy.Active,
                GroupId = remedy.GroupId
            }).ToList()
        };

        private static IEnumerable<EntitlementDataContract> CreateEntitlements(SiteEntitlements site) =>
            OrEmpty(site.Entitlements).Select(entitlement => new EntitlementDataContract
            {
                Name = entitlement.Name,
                Site = site.Name,
                Conditions = entitlement.Conditions,
                Actions = entitlement.Actions?.Select(action => new EntitlementActionDataContract
                {
                    Action = action.Action,
                    Subtype = action.Subtype,
                    Hosts = action.Hosts,
                    Ports = action.Ports,
                    Types = action.Types
                }).ToList()
            });

        private static string Text(ErrorMessage errorMessage) =>
            ErrorMessage.HasError(errorMessage) ? errorMessage.Message : null;

        private static IEnumerable<T> OrEmpty<T>(IEnumerable<T> items) => items ?? Enumerable.Empty<T>();
    }
}
