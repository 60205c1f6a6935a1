using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Answers on-demand device checks about files, processes, services and the registry.
    /// </summary>
    public interface IOnDemandClaimProvider
    {
        long FileSize(string filePath);
        bool FileExists(string filePath);
        DateTime FileCreated(string filePath);
        DateTime FileUpdated(string filePath);
        string FileVersion(string filePath);
        string FileSHA512(string filePath);

        bool ProcessRunning(string processName);
        /// <summary>
        /// Returns a list compared by its contents, so it can be matched against expected values.
        /// </summary>
        ComparableList ProcessList();

        bool ServiceRunning(string serviceName);
        ComparableList ServiceList();

        bool RegExists(string path);
        string RegQuery(string path);
    }
}
