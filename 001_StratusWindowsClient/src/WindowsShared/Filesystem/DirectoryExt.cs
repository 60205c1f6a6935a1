using System;
using System.Collections.Generic;
using System.IO;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsShared.Filesystem
{
    public class DirectoryExt
    {
        /// <summary>
        /// Returns the directory info of the maximum version 
        /// from the string representation of the directories
        /// </summary>
        /// <param name="directories"></param>
        /// <returns>FileInfo object of the maximum version</returns>
        public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
        {
            Version maxVer = null;
            DirectoryInfo maxVersionDir = null;
            foreach (var dir in directories)
            {
                Version version;
                var ok = Version.TryParse(dir.Name, out version);
                if (!ok) continue;

                // A null maxVer compares as less than any Version, so the first directory that
                // parses is always taken.
                if (version <= maxVer) continue;

                maxVer = version;
                maxVersionDir = dir;
            }
            return maxVersionDir;
        }

        /// <summary>
        /// Copies recursively and logs each failure without stopping. An existing target file makes
        /// File.Copy throw, so that one file is skipped rather than overwritten. Returns false when
        /// anything was not copied.
        /// </summary>
        public static bool CopyFolder(string sourceDir, string targetDir)
        {
            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception e)
            {
                Log.Dump($"Error copying folder '{e.Message}'");
                return false;
            }

            var copied = true;

            // Directory.GetFiles is outside the try block, so a missing or unreadable source
            // directory throws to the caller.
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));
                }
                catch (Exception e)
                {
                    Log.Dump($"Error copying file '{e.Message}'");
                    copied = false;
                }
            }

            foreach (var folder in Directory.GetDirectories(sourceDir))
            {
                try
                {
                    copied &= CopyFolder(folder, Path.Combine(targetDir, Path.GetFileName(folder)));
                }
                catch (Exception e)
                {
                    Log.Dump($"Error copying folder '{e.Message}'");
                    copied = false;
                }
            }

            return copied;
        }
    }
}
