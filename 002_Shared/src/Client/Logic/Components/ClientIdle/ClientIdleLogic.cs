using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    /// Signs the user out once the device has been idle for the inactivity timeout the controller
    /// sent with the claims token; 0 means never. It triggers once per idle period.
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        /// <summary>
        /// Seconds between two looks at the idle time.
        /// </summary>
        private const int CheckInterval = 10;

        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly Timeout _checkTimeout = new Timeout(CheckInterval);
        private bool _triggered;

        public event TriggerDelegate OnTrigger;

        public ClientIdleLogic(ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        /// <summary>
        /// SystemIdleTime is in seconds.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_checkTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            var timeoutMinutes = _controllerApi.InactivityTimeoutMinutes;
            if (timeoutMinutes <= 0 || _systemInformationProvider.SystemIdleTime < timeoutMinutes * 60)
            {
                _triggered = false;
                return;
            }

            if (_triggered)
            {
                return;
            }

            _triggered = true;
            Log.Info($"Device idle for more than {timeoutMinutes} minutes.");
            OnTrigger?.Invoke();
        }
    }
}
