namespace Blaze.FileSystems
{
    /// <summary>
    /// One line of an index: an object's SHA-1 and its size in bytes.
    /// </summary>
    public class IndexEntry
    {
        public IndexEntry(string hash, long size)
        {
            Hash = hash;
            Size = size;
        }

        public string Hash { get; private set; }

        /// <summary>
        /// Where the object lies under objects/: its hash.
        /// </summary>
        public string HashedPath
        {
            get { return Hash; }
        }

        public long Size { get; private set; }
    }
}
