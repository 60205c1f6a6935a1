namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Carries the new FIPS flag so listeners need not query it.
    /// </summary>
    public delegate void FipsEnabledConfigUpdated(bool fipsEnabled);
}
