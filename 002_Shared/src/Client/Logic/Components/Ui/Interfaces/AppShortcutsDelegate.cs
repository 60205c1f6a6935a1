using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Passes the whole shortcut store; listeners pick what they need.
    /// </summary>
    public delegate void AppShortcutsDelegate(AppShortcutStore appShortcut);
}
