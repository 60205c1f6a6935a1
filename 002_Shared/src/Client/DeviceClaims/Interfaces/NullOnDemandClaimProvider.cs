using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Reports every file, process, service and registry entry as absent: existence checks false,
    /// size -1, times DateTime.MinValue, strings empty.
    /// </summary>
    public class NullOnDemandClaimProvider : IOnDemandClaimProvider
    {
        public DateTime FileCreated(string filePath)
        {
            return DateTime.MinValue;
        }

        public bool FileExists(string filePath)
        {
            return false;
        }

        public string FileSHA512(string filePath)
        {
            return string.Empty;
        }

        public long FileSize(string filePath)
        {
            return -1;
        }

        public DateTime FileUpdated(string filePath)
        {
            return DateTime.MinValue;
        }

        public string FileVersion(string filePath)
        {
            return string.Empty;
        }

        public ComparableList ProcessList()
        {
            return new ComparableList();
        }

        public bool ProcessRunning(string processName)
        {
            return false;
        }

        public bool RegExists(string path)
        {
            return false;
        }

        public string RegQuery(string path)
        {
            return string.Empty;
        }

        public ComparableList ServiceList()
        {
            return new ComparableList();
        }

        public bool ServiceRunning(string serviceName)
        {
            return false;
        }
    }
}
