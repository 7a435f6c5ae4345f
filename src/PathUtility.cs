using System.IO;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Joins the engine's folders with a relative path.
    /// </summary>
    public static class PathUtility
    {
        public static string GetPersistentDataPath(string relativePath)
        {
            return Path.Combine(Application.persistentDataPath, relativePath);
        }

        /// <summary>
        /// A URL that UnityWebRequest can read: the folder as a file URL unless it is one already
        /// (as on Android, where it lies inside the package).
        /// </summary>
        public static string GetStreamingAssetsPath(string relativePath)
        {
            string path = Application.streamingAssetsPath + "/" + relativePath;
            if (path.Contains("://"))
            {
                return path;
            }

            return path.StartsWith("/") ? "file://" + path : "file:///" + path;
        }

        public static string GetTemporaryCachePath(string relativePath)
        {
            return Path.Combine(Application.temporaryCachePath, relativePath);
        }
    }
}
