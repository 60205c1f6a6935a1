namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// `removeCredentials` also clears the stored credentials; the error message may be shown at
    /// logout.
    /// </summary>
    public delegate void LogoutDelegate(bool removeCredentials, Shared.Client.Logic.Components.Ui.Types.ErrorMessage errorMessage);
}
