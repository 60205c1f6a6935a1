using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Transient state for changing profile; it reports Idle while the switch runs and may only
    /// leave toward setup or a profile state.
    /// </summary>
    internal class SwitchProfileState : InternalState<BusinessLogic>
    {
        private readonly Components.Profiles.Profile _profile;

        public SwitchProfileState(BusinessLogic businessLogic, Components.Profiles.Profile profile) : base(businessLogic, connectionStatus: ConnectionStatus.Idle)
        {
            _profile = profile;
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return (newState is SetupState) || (newState is ProfileState);
        }

        public override void Process(Base.Types.Time currentTime)
        {
            // The profile given at construction is handed to the logic on every tick, so the same
            // switch is processed until a transition happens.
            Logic.ProcessSwitchProfile(currentTime, _profile);
        }

        public override string ToString() => "switchprofile";
    }
}
