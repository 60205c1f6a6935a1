using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Response to a claims request; PasswordWarning is null when no expiry notice applies.
    /// </summary>
    public class PostAuthenticationResponse
    {
        #region Properties

        public PasswordWarningContract PasswordWarning { get; set; }

        #endregion Properties
    }
}
