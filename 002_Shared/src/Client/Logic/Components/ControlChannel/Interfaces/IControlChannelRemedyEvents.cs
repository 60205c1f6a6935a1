using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// One handler per remedy or token message that can arrive on the control channel.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        void HandleDisplayMessage(RemedyDisplayMessage displayMessage);
        void HandleOtp(RemedyOtp otp);
        void HandleReason(RemedyReason reason);
        void HandleEnterPassword(RemedyEnterPassword enterPassword);
        void HandleTokenRevocation(TokenRevocation tokenRevocation);
        void HandleTokenRenewal(TokenRenewal tokenRenewal);
        void HandleSessionRemoved(SessionRemoved sessionRemoved);
        /// <summary>
        /// Receives an updated app list rather than a remedy.
        /// </summary>
        void HandleAppUpdate(AppsContract appsContract);
    }
}
