namespace Shared.Client.Logic.Components.Ui.Interfaces
{
	public delegate void SuspendResumeDelegate();

	public delegate void LocaleInvokedDelegate(string locale);

	/// <summary>
	/// The browser argument is an untyped object, so handlers must check what they get.
	/// </summary>
	public delegate void SystemInformationDelegate(string locale, string os, string version, string deviceId, object browser);

	public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);

	public delegate void PortalBannerShownDelegate();
}
