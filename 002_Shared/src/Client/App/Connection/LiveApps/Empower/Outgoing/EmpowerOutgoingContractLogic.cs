using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing
{
    /// <summary>
    /// Turns status provider events into contracts for the embedded UI. Links and stored settings
    /// are passed on every time, while full models are deduplicated against the last one sent.
    /// </summary>
    public class EmpowerOutgoingContractLogic : IDisposable
    {
        private readonly StatusProvider _statusProvider;
        private readonly EmpowerContractSender _contractSender;
        private readonly ViewContractParser _viewContractParser;
        private ModelData _appModel;
        private readonly object _modelLock = new object();
        private SetModelContract _lastSetModelContract;

        public EmpowerOutgoingContractLogic(
            StatusProvider statusProvider,
            EmpowerContractSender contractSender)
        {
            _statusProvider = statusProvider;
            _contractSender = contractSender;
            // The parser is bound to the Setup object present at construction; a Setup replaced
            // later is not seen here.
            _viewContractParser = new ViewContractParser(_statusProvider.AppSettings.Setup);
            _appModel = new ModelData(_statusProvider);
            _statusProvider.OnSendWeblink += HandleWeblink;
            _statusProvider.OnSendSamlLink += HandleSamlLink;
            _statusProvider.OnSendCurrentState += HandleSendState;
            _statusProvider.OnSendStoredSettings += HandleSendStoredSettings;
            // Session detail updates rebuild the whole model through the same path as an explicit
            // state request.
            _statusProvider.OnSessionDetailsUpdated += HandleSendState;
        }

        /// <summary>
        /// Unsubscribes the same five handlers; without this the provider keeps this instance alive
        /// and keeps sending through it.
        /// </summary>
        public void Dispose()
        {
            _statusProvider.OnSendWeblink -= HandleWeblink;
            _statusProvider.OnSendSamlLink -= HandleSamlLink;
            _statusProvider.OnSendCurrentState -= HandleSendState;
            _statusProvider.OnSendStoredSettings -= HandleSendStoredSettings;
            _statusProvider.OnSessionDetailsUpdated -= HandleSendState;
        }

        private void HandleSendStoredSettings(string blob)
        {
            _contractSender.SendStoredSettings(new StoredSettingsContract {SecureStorage = blob});
        }

        private void HandleWeblink(string url)
        {
            _contractSender.SendWeblink(new WeblinkContract {Url = url});
        }

        private void HandleSamlLink(string url)
        {
            _contractSender.SendSamlLink(new WeblinkContract {Url = url});
        }

        private void HandleSendState()
        {
            AppSettings appSettings = _statusProvider.AppSettings;
            SessionDetailsHandler sessionDetailsHandler = _statusProvider.SessionDetailsHandler;

            // A fresh model is built each time rather than mutating the shared one. AppShortcuts
            // becomes null when there is no shortcut store.
            lock (_modelLock)
            {
                _appModel = new ModelData(_statusProvider)
                {
                    View = ConnectionStatusToViewParser.Parse(_statusProvider.ConnectionStatus, appSettings.Setup.Created),
                    SessionDetails = sessionDetailsHandler.SessionDetails,
                    UserActions = _statusProvider.GetPendingConsumerActions().GetUserActions(),
                    AppShortcuts = _statusProvider.AppShortcutStore?.GetShortcuts().ToList(),
                    Sites = sessionDetailsHandler.Sites,
                    SiteEntitlements = sessionDetailsHandler.SiteEntitlements
                };
                SendModel();
            }
        }

        private void SendModel()
        {
            // The view is computed again here, so a status change between building the model and
            // sending it is still picked up.
            _appModel.View =
                ConnectionStatusToViewParser.Parse(_statusProvider.ConnectionStatus, _statusProvider.AppSettings.Setup.Created);

            IViewAction viewAction = _statusProvider.GetPendingConsumerActions().FindFirstViewAction();

            // On the login view nothing is sent until a view action is pending, so the UI does not
            // receive an empty login model.
            if (_appModel.View == ModelViewType.Login && viewAction == null)
            {
                return;
            }

            SetModelContract setModelContract = CreateAppModel(viewAction, _appModel);
            // The compare and send are locked, so two handlers cannot both pass the duplicate
            // check and send the same model twice.
            lock (_modelLock)
            {
                if (CompareJson(setModelContract, _lastSetModelContract))
                {
                    // Duplicate detected. Ignore it
                    return;
                }

                _lastSetModelContract = setModelContract;
                _contractSender.SendSetModel(setModelContract);
            }
        }

        private static bool CompareJson(SetModelContract contract, SetModelContract otherContract)
        {
            // Reference equality also covers both being null; a null last contract with a non-null
            // new one counts as different, so the first model is always sent.
            if(contract == otherContract) { return true; }
            if (contract == null || otherContract == null) { return false; }

            // Compares the serialized form, so two separately built contracts with equal content
            // count as duplicates. Field order depends on the serializer.
            var jsonString = Serializer.ToJson(contract);
            var otherJsonString = Serializer.ToJson(otherContract);
            return jsonString == otherJsonString;
        }

        private SetModelContract CreateAppModel(IViewAction viewAction, ModelData model)
        {
            AppSettingsDataContract appSettings = new AppSettingsDataContract
            {
                AutoStart = model.AppSettings.AutoStart,
                AutoSaml = model.AppSettings.AutoSaml,
                KeepCredentials = model.AppSettings.KeepCredentials,
                PinCaching = model.AppSettings.PinCaching,
                ClientType = model.AppSettings.ClientType.ToString(),
                IsMultiUser = model.AppSettings.IsMultiUser,
                Profiles = model.AppSettings.Setup.Profiles.Select(profile =>
                    new ProfileMetaDataContract
                    {
                        Id = profile.Id,
                        Name = profile.Name,
                        State = profile.State,
                        Server = profile.Server,
                        Idp = profile.Idp
                    }).ToList(),
                SelectedProfile = model.AppSettings.Setup.SelectedProfile?.ExtractedId
            };

            UiControllerSettingsContract controllerSettings =
                UiControllerSettingsContract.FromControllerSettings(model.ClientSettings);

            return new SetModelContract
            {
                View = Enum.GetName(typeof(ModelViewType), model.View)?.ToLower(),
                AppSettings = appSettings,
                ControllerSettings = controllerSettings,
                SessionDetails = new SessionDetailsContract
                {
                    Connected = model.SessionDetails.Connected,
                    Ip4 = model.SessionDetails.Ip4,
                    Ip6 = model.SessionDetails.Ip6,
                    Suspended = model.SessionDetails.Suspended,
                    SuspendedByPolicy = model.SessionDetails.SuspendedByPolicy,
                    Username = model.SessionDetails.Username,
                    DeviceProxyEnabled = model.SessionDetails.DeviceProxyEnabled,
                    RingfenceEnabled = model.SessionDetails.RingfenceEnabled,
                    PortalBannerShown = _statusProvider.AppSettings.NoIntroMessage || model.SessionDetails.PortalBannerShown
                },
                ViewData = _viewContractParser.GetViewData(viewAction, model)
            };
        }

        /// <summary>
        /// Builds the outgoing form of a setup; SelectedProfile stays null when no profile is
        /// selected.
        /// </summary>
        public static SetupContract CreateSetupContract(Setup setup)
        {
            return new SetupContract
            {
                Loading = setup.Loading,
                UserApproval = setup.UserApproval,
                IsCreated = setup.Created,
                DisplayName = setup.DisplayName,
                SelectedProfile = setup.SelectedProfile?.CreateOutgoingContract()
            };
        }
    }
}
