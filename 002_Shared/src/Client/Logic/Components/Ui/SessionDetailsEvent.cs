using Shared.Client.App.Connection;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Raised when the client is ready, together with its parameters.
    /// </summary>
    public delegate void ReadyDelegate(ReadyParams readyParams);

    public delegate void PortalBannerShownDelegate();

    public delegate void SessionDetailsUpdatedDelegate();
}
