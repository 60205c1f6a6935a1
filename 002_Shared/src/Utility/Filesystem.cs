using System.IO;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        /// Deletes the folder with everything in it; a missing folder is left as it is.
        /// </summary>
        public static void RemoveFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Deletes the files directly in the folder and keeps the folder.
        /// </summary>
        public static void RemoveFilesInFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }
        }
    }
}
