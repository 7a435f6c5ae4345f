using System;

namespace Blaze.Loaders
{
    /// <summary>
    /// Chained settings for loaders; each hands back the loader as its own type.
    /// </summary>
    public static class AssetLoaderExtension
    {
        public static T AsAsync<T>(this T loader) where T : AssetLoaderBase
        {
            loader.Mode = LoadAssetMode.Async;
            return loader;
        }

        public static T FluentStart<T>(this T loader) where T : AssetLoaderBase
        {
            loader.Start();
            return loader;
        }

        /// <summary>
        /// Runs the callback when the loader finishes, or at once when it is already done.
        /// </summary>
        public static T OnFinish<T>(this T loader, Action<T> callback) where T : AssetLoaderBase
        {
            loader.AddFinishCallback(() => callback(loader));
            return loader;
        }

        public static T SetMaxRetry<T>(this T loader, int maxRetry) where T : UnityWebRequestLoader
        {
            loader.MaxRetry = maxRetry;
            return loader;
        }
    }
}
