namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// No payload, unlike FipsEnabledConfigUpdated which carries the flag.
    /// </summary>
    public delegate void FipsEnabledUpdated();
}
