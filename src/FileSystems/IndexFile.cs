using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Blaze.FileSystems
{
    /// <summary>
    /// An index object: UTF-8 text, one entry a line, "HASH SIZE" (the object's SHA-1 in hex and
    /// its size in bytes); blank lines are skipped.
    /// </summary>
    public class IndexFile : IEnumerable<IndexEntry>
    {
        private static readonly char[] mSeparators = { ' ', '\t' };
        private readonly List<IndexEntry> mEntries = new List<IndexEntry>();

        public IndexFile(byte[] bytes)
        {
            foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                var fields = line.Trim().Split(mSeparators, System.StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                {
                    continue;
                }

                mEntries.Add(new IndexEntry(fields[0], long.Parse(fields[1])));
            }
        }

        /// <summary>
        /// The bytes of indexes/NAME hold the hash of the index object as text; gives the object's
        /// path under objects/.
        /// </summary>
        public static string GetHashedPath(byte[] indexFileBytes)
        {
            return Encoding.UTF8.GetString(indexFileBytes).Trim();
        }

        public IEnumerator<IndexEntry> GetEnumerator()
        {
            return mEntries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
