namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Passes the locale that was chosen.
    /// </summary>
    public delegate void LocaleInvokedDelegate(string locale);
}
