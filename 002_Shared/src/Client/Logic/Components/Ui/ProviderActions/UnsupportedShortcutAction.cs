using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class UnsupportedShortcutAction : UserAction
    {
        /// <summary>
        /// Every instance shares this id.
        /// </summary>
        private const string FixedId = "unsupported-shortcut";

        public UnsupportedShortcutAction(string source)
            : base(FixedId, null, null)
        {
            // Source carries the shortcut that could not be handled.
            ShowFullscreen = true;
            Source = source;
        }

        public override string Type => "unsupportedShortcut";
    }
}
