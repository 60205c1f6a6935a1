using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks for a password again for a remedy step.
    /// </summary>
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public string Password { get; set; }

        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// The password is masked so it never reaches logs in clear.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
