using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared_DotNet.Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
	public interface IActionCenterProvider : IAppLauncher
	{
		/// <summary>
		/// Write-only: the provider is told the status but callers cannot read it back.
		/// </summary>
		ConnectionStatus ConnectionStatus
		{
			set;
		}

		AppSettings AppSettings { get; set; }

		ControllerDefinedClientSettings ClientSettings { get; set; }

		ClientType ClientType { get; }

		AppShortcutStore AppShortcutStore { get; set; }

		/// <summary>
		/// Write-only, so the setup logic is injected after construction.
		/// </summary>
		SetupLogic SetupLogic { set; }

		event ShutdownDelegate OnShutdown;

		event LogoutDelegate OnLogout;

		event SuspendResumeDelegate OnSuspend;

		event SuspendResumeDelegate OnResume;

		event ReadyDelegate OnReady;

		event WipeDataDelegate OnWipeData;

		event AppSettingsUpdatedDelegate OnSettingsUpdated;

		event LocaleInvokedDelegate OnLocaleInvoked;

		event SystemInformationDelegate OnSystemInformationInvoked;

		event CleanUpStateDelegate OnCleanUpState;

		event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

		event PortalBannerShownDelegate OnPortalBannerShown;

		/// <summary>
		/// Stored credentials are cleared unless the caller passes false.
		/// </summary>
		void Logout(ErrorMessage errorMessage, bool clearCredentials = true);

		void SendCurrentState();

		void CleanUp();

		IUserAction GetUserActionFromId(string id);

		void RequestNewInput(IAction action);

		void SendWeblink(string url);

		/// <summary>
		/// With silent set, the request is removed without notifying the user.
		/// </summary>
		void RemoveRequest(IAction action, bool silent = false);
	}
}
