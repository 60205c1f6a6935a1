using Shared.Base.Types;

namespace Shared.Client
{
    /// <summary>
    /// Timeout values grouped for one client; the units are not stated here, so check each consumer
    /// before changing a default.
    /// </summary>
    public struct TimeoutSettings
    {
        public int ConnectingStatusTimeout;
        public int ConnectionTimeout;
        public int LogicTimeout;
        public int RunScriptTimeout;
        public int DeviceClaimsUpdateInterval;
        public int GatewayLogoutTimeout;

        /// <summary>
        /// These defaults match DefaultTimeouts; change both together or the two ways of building
        /// settings will diverge.
        /// </summary>
        public TimeoutSettings(int connectingStatusTimeout = 25,
            int connectionTimeout = 10,
            int logicTimeout = 100,
            int runScriptTimeout = 10000,
            int gatewayLogoutTimeout = 5000,
            int deviceClaimsUpdateInterval = 300000)
        {
            ConnectingStatusTimeout = connectingStatusTimeout;
            ConnectionTimeout = connectionTimeout;
            DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            LogicTimeout = logicTimeout;
            GatewayLogoutTimeout = gatewayLogoutTimeout;
            RunScriptTimeout = runScriptTimeout;
        }

        /// <summary>
        /// A new instance is built on every read, so callers can change their copy without
        /// affecting anyone else.
        /// </summary>
        public static TimeoutSettings DefaultTimeouts =>
            new TimeoutSettings(connectingStatusTimeout: 25,
                connectionTimeout: 10,
                logicTimeout: 100,
                runScriptTimeout: 10000,
                gatewayLogoutTimeout: 5000,
                deviceClaimsUpdateInterval: 300000
                );

        /// <summary>
        /// Each call returns a fresh backoff object, so retry state is never shared between
        /// callers.
        /// </summary>
        public static TimeoutIncreasing CreateBackoffTimeout()
        {
            return new TimeoutIncreasing(1, 5, Timeout.Behavior.Inactive);
        }

        /// <summary>
        /// Lists every field so that a logged value can be checked against the defaults.
        /// </summary>
        public override string ToString()
        {
            return $"ConnectingStatusTimeout {ConnectingStatusTimeout}, ConnectionTimeout {ConnectionTimeout}, " +
                   $"LogicTimeout {LogicTimeout}, RunScriptTimeout {RunScriptTimeout}, " +
                   $"DeviceClaimsUpdateInterval {DeviceClaimsUpdateInterval}, GatewayLogoutTimeout {GatewayLogoutTimeout}";
        }
    }
}
