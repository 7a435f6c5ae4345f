/*
 * The key joins the loader type's full name with the Uri. Get makes the loader on the first
 * request and raises the count; it does not start the loader. Put lowers the count, and at zero it
 * drops the entry and calls OnPut, which disposes the loader.
 */
using System.Collections.Generic;

namespace Blaze.Loaders
{
    /// <summary>
    /// Hands out one loader per type and Uri while it is held, counting Gets and Puts; the last
    /// Put lets the loader go and calls its OnPut.
    /// </summary>
    public static class AssetLoaderPool
    {
        private static readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>();

        public static T Get<T>(string uri) where T : AssetLoaderBase, new()
        {
            // The type is part of the key, so one Uri asked for by two loader types gives two
            // separate loaders.
            string key = getKey(typeof(T), uri);
            Entry entry;
            if (!mEntries.TryGetValue(key, out entry))
            {
                entry = new Entry {Loader = new T {Uri = uri}};
                mEntries.Add(key, entry);
            }

            entry.Count++;
            return (T) entry.Loader;
        }

        public static void Put(AssetLoaderBase loader)
        {
            if (loader == null)
            {
                return;
            }

            string key = getKey(loader.GetType(), loader.Uri);
            Entry entry;
            // A loader whose entry is gone ignores a further Put. So does a loader replaced by a
            // newer one under the same key. The count therefore cannot drop below zero.
            if (!mEntries.TryGetValue(key, out entry) || entry.Loader != loader)
            {
                return;
            }

            entry.Count--;
            if (entry.Count > 0)
            {
                return;
            }

            mEntries.Remove(key);
            // The entry was removed before this call, so the next Get for this key makes a fresh
            // loader.
            loader.OnPut();
        }

        private static string getKey(System.Type type, string uri)
        {
            return type.FullName + "|" + uri;
        }

        private class Entry
        {
            public AssetLoaderBase Loader;
            public int             Count;
        }
    }
}
