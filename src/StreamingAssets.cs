/*
 * Reads files out of the application's package archive as if they were loose files. The static
 * constructor opens the archive once and indexes every entry under "assets/" by its path without
 * that prefix. Exists and Load then look paths up in that index, and both work under a shared lock
 * so the zip is read by one caller at a time. If init stops early, the index stays empty, so
 * Exists returns false and Load returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Blaze.Logging;
using Ionic.Zip;
using UnityEngine;

namespace Blaze
{
    public static class StreamingAssets
    {
        public static byte[] Load(string path)
        {
            return load(path);
        }

        public static bool Exists(string path)
        {
            return exists(path);
        }

        static StreamingAssets()
        {
            init();
        }

        private static void init()
        {
            var path = Application.dataPath;

            // A dataPath without "base.apk" has its last segment replaced: "/a/b/c" becomes
            // "/a/b/base.apk".
            if (!path.Contains("base.apk"))
            {
                var index = path.LastIndexOf('/');

                if (index <= 0)
                {
                    mLog.Error("[StreamingAssets]dataPath异常：" + path);
                    return;
                }

                path = path.Substring(0, index) + "/base.apk";
            }

            var time = DateTime.Now;

            lock (mLock)
            {
                mZipFile = new ZipFile(path);

                foreach (var entry in mZipFile.Entries)
                {
                    if (entry.FileName.StartsWith(mPrefix))
                    {
                        // Strips the prefix, so "assets/ui/main.bytes" is stored under
                        // "ui/main.bytes".
                        mEntries.Add(entry.FileName.Substring(mPrefix.Length), entry);
                    }
                }
            }



            if (mEntries.Count == 0)
            {
                // An empty index means the prefix matched nothing, so every entry name is logged
                // to show the archive's real layout.
                mLog.Error("[StreamingAssets]加载文件索引异常，列出目录：" + path);

                foreach (var entry in mZipFile.Entries)
                {
                    mLog.Info("[StreamingAssets]" + entry.FileName);
                }
            }
            else
            {
                mLog.Info($"[StreamingAssets]共加载{mEntries.Count}个文件索引 耗时{(DateTime.Now-time).TotalMilliseconds}ms");
            }
        }

        private static bool exists(string path)
        {
            lock (mLock)
            {
                return mEntries.ContainsKey(path);
            }
        }

        private static byte[] load(string path)
        {
            lock (mLock)
            {
                ZipEntry entry;
                if (!mEntries.TryGetValue(path, out entry))
                {
                    return null;
                }

                // The stream is sized up front from the entry's uncompressed size, and ToArray
                // returns a copy of the extracted bytes.
                var stream = new MemoryStream((int)entry.UncompressedSize);
                entry.Extract(stream);

                return stream.ToArray();
            }
        }

        private const string mPrefix = "assets/";
        private static ZipFile mZipFile;
        private static readonly Dictionary<string, ZipEntry> mEntries = new Dictionary<string, ZipEntry>();
        private static readonly object mLock = new object();
        private static readonly Log mLog = LogManager.GetLogger(typeof(StreamingAssets));
    }
}
