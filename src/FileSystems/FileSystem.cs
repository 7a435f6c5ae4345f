using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace Blaze.FileSystems
{
    /// <summary>
    /// The local store that Updater fills. Root (FOLDER/bfs) mirrors the server's bfs/ folder:
    /// indexes/NAME and objects/HASHEDPATH; downloads go through FOLDER/temp first.
    /// </summary>
    public class FileSystem
    {
        private static FileSystem mDefault;
        private readonly string mFolder;
        private readonly Dictionary<string, Worker> mWorkers = new Dictionary<string, Worker>();

        public FileSystem(string folder)
        {
            mFolder = folder;
            Root = folder + "/bfs";
        }

        /// <summary>
        /// The store in the folder FileSystem under the persistent data path.
        /// </summary>
        public static FileSystem Default
        {
            get
            {
                if (mDefault == null)
                {
                    mDefault = new FileSystem(Application.persistentDataPath + "/FileSystem");
                }

                return mDefault;
            }
        }

        public string Root { get; private set; }

        public string GetTempPath(string name)
        {
            return mFolder + "/temp/" + name;
        }

        /// <summary>
        /// One worker per relative path, kept for the life of this file system.
        /// </summary>
        public Worker GetWorker(string relativePath)
        {
            lock (mWorkers)
            {
                Worker worker;
                if (!mWorkers.TryGetValue(relativePath, out worker))
                {
                    worker = new Worker(this, relativePath);
                    mWorkers.Add(relativePath, worker);
                }

                return worker;
            }
        }

        /// <summary>
        /// The named index, or null while indexes/NAME or the object it names is missing here.
        /// </summary>
        public IndexFile ReadIndex(string name)
        {
            var indexPath = Root + "/indexes/" + name;
            if (!File.Exists(indexPath))
            {
                return null;
            }

            var objectPath = getObjectPath(IndexFile.GetHashedPath(File.ReadAllBytes(indexPath)));
            if (!File.Exists(objectPath))
            {
                return null;
            }

            return new IndexFile(File.ReadAllBytes(objectPath));
        }

        /// <summary>
        /// Whether the object is here; strict also compares its SHA-1 with the hash.
        /// </summary>
        public bool CheckObject(string hash, bool strict)
        {
            var path = getObjectPath(hash);
            return File.Exists(path) && (!strict || hashEquals(path, hash));
        }

        /// <summary>
        /// Whether the entry's object is here with its size; strict also compares its SHA-1.
        /// </summary>
        public bool Check(IndexEntry entry, bool strict)
        {
            var path = getObjectPath(entry.HashedPath);
            return File.Exists(path)
                   && new FileInfo(path).Length == entry.Size
                   && (!strict || hashEquals(path, entry.Hash));
        }

        private string getObjectPath(string hashedPath)
        {
            return Root + "/objects/" + hashedPath;
        }

        private static bool hashEquals(string path, string hash)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(path))
            {
                var hex = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hex, hash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
