using System.Collections.Generic;

namespace Blaze.Loaders
{
    /// <summary>
    /// Hands out one loader per type and Uri while it is held, counting Gets and Puts; the last
    /// Put lets the loader go and calls its OnPut.
    /// </summary>
    public static class AssetLoaderPool
    {
        private static readonly Dictionary<string, Entry>          mEntries = new Dictionary<string, Entry>();
        private static readonly Dictionary<AssetLoaderBase, string> mKeys    = new Dictionary<AssetLoaderBase, string>();

        public static T Get<T>(string uri) where T : AssetLoaderBase, new()
        {
            string key = typeof(T).FullName + "|" + uri;
            Entry entry;
            if (!mEntries.TryGetValue(key, out entry))
            {
                entry = new Entry {Loader = new T {Uri = uri}};
                mEntries.Add(key, entry);
                mKeys.Add(entry.Loader, key);
            }

            entry.Count++;
            return (T) entry.Loader;
        }

        public static void Put(AssetLoaderBase loader)
        {
            string key;
            if (loader == null || !mKeys.TryGetValue(loader, out key))
            {
                return;
            }

            var entry = mEntries[key];
            entry.Count--;
            if (entry.Count > 0)
            {
                return;
            }

            mEntries.Remove(key);
            mKeys.Remove(loader);
            loader.OnPut();
        }

        private class Entry
        {
            public AssetLoaderBase Loader;
            public int             Count;
        }
    }
}
