using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Starting state before the UI is ready; it does no work and accepts any transition.
    /// </summary>
    class IdleState : InternalState<BusinessLogic>
    {
        public IdleState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }
        
        protected override bool IsValidTransition(IInternalState newState)
        {
            return true;
        }

        public override void Process(Time currentTime)
        {
        }

        public override string ToString()
        {
            return "idle";
        }
    }
    
    /// <summary>
    /// Runs setup on every pass; it can move only to profile state or a switch.
    /// </summary>
    class SetupState : InternalState<BusinessLogic>
    {
        public SetupState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }
        
        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is ProfileState or SwitchProfileState;
        }

        public override void Process(Time currentTime)
        {
            Logic.ProcessSetup(currentTime);
        }

        public override string ToString()
        {
            return "setup";
        }
    }

    /// <summary>
    /// Drives the current session; it can return to setup or switch profiles, but never back to
    /// idle.
    /// </summary>
    class ProfileState : InternalState<BusinessLogic>
    {
        public ProfileState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Idle)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is SetupState or SwitchProfileState;
        }

        public override void Process(Time currentTime)
        {
            Logic.ProcessProfile(currentTime);
        }

        public override string ToString()
        {
            return "profile";
        }
    }
}
