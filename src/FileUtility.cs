/*
 * Creates a folder, together with any missing parent folders, when it is not there yet;
 * EnsureParentDirectory does this for a file's folder.
 */
using System.IO;

namespace Blaze
{
    public static class FileUtility
    {
        public static void EnsureDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static void EnsureParentDirectory(string file)
        {
            EnsureDirectory(Path.GetDirectoryName(file));
        }
    }
}
