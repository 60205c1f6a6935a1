using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        /// <summary>
        /// Expands a leading "~/" to the user profile and any %NAME% environment variables; unknown
        /// variables are left as written.
        /// </summary>
        private string ResolvePath(string path)
        {
            // Special path: relative to user directory
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                // Substring(1) keeps the slash, so "~/a" becomes profile + "/a".
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            }

            var regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
            return regex.Replace(path, new MatchEvaluator(ResolveEnvironmentVariable));
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }

        public long FileSize(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            if (fileInfo.Exists)
            {
                return fileInfo.Length;
            }

            return -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }

        public DateTime FileCreated(string filePath)
        {
            // For a missing file .NET returns a fixed placeholder time rather than throwing.
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            // Throws FileNotFoundException for a missing file, unlike the other file checks here.
            var version = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            return new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString();
        }

        public string FileSHA512(string filePath)
        {
            // Returns null for a missing file, whereas the null provider returns an empty string.
            if (!FileExists(filePath))
                return null;
            using (var sha = new SHA512Managed())
            {
                using (var filestream = File.OpenRead(ResolvePath(filePath)))
                {
                    // Lowercase hex with no separators, 128 characters for a SHA-512 hash.
                    return BitConverter.ToString(sha.ComputeHash(filestream)).Replace("-", "").ToLower();
                }
            }
        }

        public virtual bool ProcessRunning(string processName)
        {
            return ProcessList().Contains(processName);
        }

        /// <summary>
        /// Processes whose name cannot be read are dropped instead of failing the whole list.
        /// </summary>
        public virtual ComparableList ProcessList()
        {
            return new ComparableList(System.Diagnostics.Process.GetProcesses().Select(p =>
            {
                try
                {
                    return p.ProcessName;
                }
                catch
                {
                    return null;
                }
            }).Where(p => p != null).ToList());
        }

        /// <summary>
        /// Services and registry are not supported here; subclasses override these.
        /// </summary>
        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
