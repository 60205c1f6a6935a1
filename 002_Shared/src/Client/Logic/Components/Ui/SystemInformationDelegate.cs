namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Describes the client system; `browser` is passed as an untyped object.
    /// </summary>
    public delegate void SystemInformationDelegate(string locale, string os, string version, string deviceId, object browser, string host);
}
