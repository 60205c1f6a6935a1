namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Renewals always show fullscreen and reuse the name as their message text.
    /// </summary>
    public abstract class RenewUserAction : UserAction
    {
        protected RenewUserAction(string id, string name) : base(id, name, null, null, true)
        {
            Name = name;
            ShowFullscreen = true;
        }

        public string Name { get; }
    }
}
