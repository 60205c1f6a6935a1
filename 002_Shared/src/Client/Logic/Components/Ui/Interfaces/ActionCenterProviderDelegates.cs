using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared_DotNet.Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
	public delegate void AppTriggeredDelegate(string id);

	public delegate void AppCancelledDelegate(string id);

	public delegate void SendStoredSettingsDelegate(string blob);

	public delegate void SendCurrentStateDelegate();

	public delegate void ShutdownDelegate();

	public delegate void WipeDataDelegate();

	public delegate void AppSettingsUpdatedDelegate(AppSettings settings);

	/// <summary>
	/// The error message travels with a logout, and removeCredentials says whether stored
	/// credentials go too.
	/// </summary>
	public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

	public delegate void ConnectionStatusDelegate(ConnectionStatus status);

	public delegate void ReadyDelegate(Shared.Client.App.Connection.ReadyParams readyParams);

	public delegate void CleanUpStateDelegate();
}
