using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Collects device claims, including script results, for the controller.
    /// </summary>
    public interface IUntrustedClaimsHandler : IUntrustedClaimsTokenConsumer
    {
        void AddReasonClaim(string claimSuffix, string value);

        /// <summary>
        /// The download function takes script identifiers and returns the script files.
        /// </summary>
        void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

        void CleanUp();
    }
}
