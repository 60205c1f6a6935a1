namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// The id of the app that was cancelled.
    /// </summary>
    public delegate void AppCancelledDelegate(string id);

    public delegate void AppTriggeredDelegate(string id);

    /// <summary>
    /// Reports the launched URI, its source and whether the launch succeeded.
    /// </summary>
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
}

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Signals a change only; the handler reads the new list itself.
    /// </summary>
    public delegate void PendingConsumerActionsUpdatedDelegate();

    /// <summary>
    /// Passes the URL that was activated.
    /// </summary>
    public delegate void WeblinkActivatedDelegate(string url);
}
