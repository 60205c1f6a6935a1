using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base for logins; Authenticating is another name for the Processing flag.
    /// </summary>
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToSetup { get; set; }

        public bool GoToLogin { get; set; }

        public bool Authenticating
        {
            get { return Processing; }
            set { Processing = value; }
        }

        public ErrorMessage GetErrorMessage() => GetErrorMessages().FirstOrDefault();

        public void RemoveErrorMessage() => RemoveErrorMessages();

        /// <summary>
        /// The navigation flags are set before processing starts so the submit path can read them.
        /// </summary>
        public void SubmitWithLinks(bool goToSetup, bool goToLogin = false)
        {
            GoToSetup = goToSetup;
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }

        public void PlapResponse(IConfiguratorManager configurationManager) => ServiceResponse(configurationManager);

        /// <summary>
        /// Subclasses without service support throw here.
        /// </summary>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager) =>
            throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
