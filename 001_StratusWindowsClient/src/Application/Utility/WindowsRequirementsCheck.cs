using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using System.Security.Cryptography;
using Shared.Debug;
using Stratus.WindowsClient.WindowsShared.Exceptions;

namespace Stratus.WindowsClient.Application.Utility {
    public static class WindowsRequirementsCheck {
        /// <summary>
        /// Returns DeviceIdMissing (100) when no ID is found, otherwise Success. Other exceptions
        /// from the retriever are not caught.
        /// </summary>
        public static int DeviceId(IDeviceIdRetriever deviceIdRetriever) {
            try {
                deviceIdRetriever.RetrieveDeviceId()
                    .MatchNone(() => {
                        Log.Error("Device ID not found.");
                        // The throw is used to leave the MatchNone lambda; the catch below turns
                        // it into an exit code.
                        throw new ApplicationFailureException("DeviceId doesn't exist!", ExitCodes.DeviceIdMissing);
                    });
            }
            catch (ApplicationFailureException e) {
                return e.ExitCode;
            }

            return ExitCodes.Success;
        }
    }
}
