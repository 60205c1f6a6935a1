using Shared.App.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.Ui;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Gateway.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.UntrustedClaims;
using Shared.Service.Business.CommonClientTypes;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Api;
using System.Resources;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.TrustedNetwork;
using Shared.Client.App.Connection;
using Shared.TrustedNetwork;

namespace Shared.Client.Logic
{
    /// <summary>
    /// State while signing in. It reports Idle to the outside because no tunnel is being brought up
    /// yet.
    /// </summary>
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        /// <summary>
        /// Sign-in can only end in setup or in the signed-in state. Going straight to idle or
        /// disconnecting is refused here.
        /// </summary>
        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState || newState is LoggedInState;
        }

        /// <summary>
        /// Sign-in work lives in BusinessLogic. This state only forwards the tick with the current
        /// time.
        /// </summary>
        public override void Process(Time currentTime)
        {
            this.BusinessLogic.ProcessLoggingIn(currentTime);
        }

        public override string ToString()
        {
            return "loggingin";
        }

    }
}
