using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts shown in the UI, one list per source (site).
    /// </summary>
    public class AppShortcutStore : Dictionary<string, List<AppShortcut>>
    {
        public IEnumerable<AppShortcut> GetShortcuts() => Values.SelectMany(shortcuts => shortcuts);
    }
}
