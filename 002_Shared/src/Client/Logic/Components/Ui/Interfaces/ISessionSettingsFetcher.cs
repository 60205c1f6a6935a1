namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Carries the new provider whenever the settings change.
    /// </summary>
    public delegate void SessionSettingsProviderUpdatedDelegate(ISessionSettingsProvider sessionSettingsProvider);

    /// <summary>
    /// Source of session settings providers, published through an event.
    /// </summary>
    public interface ISessionSettingsFetcher
    {
        event SessionSettingsProviderUpdatedDelegate OnSessionSettingsProviderUpdated;
    }
}
