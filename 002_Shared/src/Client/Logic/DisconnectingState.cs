using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TrustedNetwork;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UntrustedClaims;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Types.RsaKey;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Types;
using Shared.Client.Logic.Components.Api;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Service.Business.CommonClientTypes;
using Shared.Client.Logic.Components.Ui.Settings;
using Shared.Client.Logic.Components.Login.Provider.Interfaces;

namespace Shared.Client.Logic
{
    /// <summary>
    /// State while the tunnel and session are being torn down. It reports Disconnecting for the
    /// whole time.
    /// </summary>
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic)
            : base(businessLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            // Teardown can end in idle, in a new sign-in, or in setup. It can never return
            // directly to the signed-in state.
            return newState is IdleState || newState is LoggingInState || newState is SetupState;
        }

        /// <summary>
        /// Unlike the other states, the disconnect step takes no time argument.
        /// </summary>
        public override void Process(Time currentTime)
        {
            this.BusinessLogic.ProcessDisconnecting();
        }

        public override string ToString()
        {
            return "disconnecting";
        }
    }

}
