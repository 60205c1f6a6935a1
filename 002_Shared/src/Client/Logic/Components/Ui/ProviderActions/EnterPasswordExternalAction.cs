using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Password prompt for an external provider, identified by name.
    /// </summary>
    public class EnterPasswordExternalAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }

        public EnterPasswordExternalAction(string id, string name, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        public override string Type => "enterPasswordExternal";
    }
}
