using Shared.Client.App;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Passes the updated app settings.
    /// </summary>
    public delegate void AppSettingsUpdatedDelegate(AppSettings settings);

    /// <summary>
    /// Carries stored settings as one string blob.
    /// </summary>
    public delegate void SendStoredSettingsDelegate(string blob);

    /// <summary>
    /// The profile is addressed by its id.
    /// </summary>
    public delegate void RemoveProfileDelegate(string id);

    public delegate void SwitchProfileDelegate(string id);

    public delegate void CleanUpStateDelegate();

    /// <summary>
    /// Asks for local data to be wiped.
    /// </summary>
    public delegate void WipeDataDelegate();

    public delegate void SuspendResumeDelegate();

    /// <summary>
    /// Asks the client to shut down.
    /// </summary>
    public delegate void ShutdownDelegate();
}
