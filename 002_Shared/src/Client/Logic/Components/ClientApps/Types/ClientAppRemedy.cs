using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// A remedy an app needs before it opens; remedies sharing a GroupId are alternatives. Consumable
    /// is what the user-action handlers turn into the prompt, null for a type the client cannot prompt.
    /// </summary>
    public class ClientAppRemedy
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }
        public string GroupId { get; set; }
        public IConsumable Consumable { get; set; }
    }
}
