namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// No payload; listeners read the current site list themselves.
    /// </summary>
    public delegate void SitesUpdatedDelegate();
}
