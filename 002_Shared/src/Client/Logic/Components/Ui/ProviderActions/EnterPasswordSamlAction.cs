using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// User action for entering a password in the SAML flow. RemedyProperties must not be null,
    /// because its DisplayName is read while calling the base constructor.
    /// </summary>
    public class EnterPasswordSamlAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string Name { get; }

        public EnterPasswordSamlAction(
            string id,
            string name,
            string? message,
            RemedyProperties remedyProperties,
            string? groupId
        ) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            Name = name;
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// Fixed type tag returned for every instance of this action.
        /// </summary>
        public override string Type => "enterPasswordSaml";
    }
}
