// Stand-in for the Unity engine (not Unity's code): asset bundles as plain holders of their bytes;
// no bundle format is read. An async load is done a few frames after it starts, its progress
// moving up each frame. Unload destroys the bundle, so it then compares equal to null.
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly byte[] mBytes;

        private AssetBundle(byte[] bytes) { mBytes = bytes; }

        public static AssetBundle LoadFromMemory(byte[] binary) { return binary == null ? null : new AssetBundle(binary); }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) { return new AssetBundleCreateRequest(LoadFromMemory(binary)); }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new AssetBundle(memory.ToArray());
        }

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) { return new AssetBundleCreateRequest(LoadFromStream(stream)); }

        public static AssetBundle LoadFromFile(string path) { return File.Exists(path) ? new AssetBundle(File.ReadAllBytes(path)) : null; }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) { return new AssetBundleCreateRequest(LoadFromFile(path)); }

        public void Unload(bool unloadAllLoadedObjects) { DestroyNow(); }
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        private const int Frames = 4;
        private readonly AssetBundle mAssetBundle;
        private readonly int mStartFrame = Time.frameCount;

        internal AssetBundleCreateRequest(AssetBundle assetBundle) { mAssetBundle = assetBundle; }

        public AssetBundle assetBundle { get { return mAssetBundle; } }
        public override bool isDone { get { return progress >= 1; } }
        public override float progress { get { return System.Math.Min(1f, (Time.frameCount - mStartFrame) / (float)Frames); } }
    }
}
