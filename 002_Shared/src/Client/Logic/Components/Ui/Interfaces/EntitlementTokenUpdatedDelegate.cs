namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// No payload; listeners read the new entitlements from the source.
    /// </summary>
    public delegate void EntitlementTokenUpdatedDelegate();
}
