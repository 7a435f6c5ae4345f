/*
 * OnStart picks the file path and then branches on Mode. Sync loads at once and finishes inside
 * Start. Async keeps the create request and runs a CoroutineManager coroutine that waits for it
 * and then calls finish. finish turns a null bundle into an error. OnDispose stops that coroutine
 * and unloads whichever bundle exists.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Blaze.Loaders
{
    /// <summary>
    /// Loads the asset bundle file named by Uri, from the persistent data folder when it is there,
    /// else from the streaming assets; unloads it on dispose.
    /// </summary>
    public class AssetBundleLoader : AssetLoaderBase
    {
        private AssetBundleCreateRequest mCreateRequest;
        private Coroutine                mRunner;

        /// <summary>
        /// Null until the load has finished with a bundle, because Result stays null on error.
        /// </summary>
        public AssetBundle AssetBundle { get { return (AssetBundle) Result; } }

        public override float Progress
        {
            get
            {
                if (mCreateRequest == null)
                {
                    return base.Progress;
                }

                // Only the Async path sets the request. A Sync loader therefore reports the base
                // value: 0 before it is done and 1 after.
                return mCreateRequest.progress;
            }
        }

        protected override void OnDispose()
        {
            if (mRunner != null)
            {
                // Stopped first, so the waiting coroutine cannot call finish on a loader whose
                // bundle is being unloaded.
                CoroutineManager.Stop(mRunner);
                mRunner = null;
            }

            if (AssetBundle != null)
            {
                AssetBundle.Unload(true);
            }
            else if (mCreateRequest != null && mCreateRequest.assetBundle != null)
            {
                // Disposed while loading: the bundle still comes, and is unloaded here.
                mCreateRequest.assetBundle.Unload(true);
            }

            base.OnDispose();
        }

        protected override void OnStart()
        {
            string path = PathUtility.GetPersistentDataPath(Uri);
            if (!File.Exists(path))
            {
                path = Path.Combine(Application.streamingAssetsPath, Uri);
            }

            switch (Mode)
            {
                case LoadAssetMode.Sync:
                    // Finish and any callbacks already added run here, before Start returns.
                    finish(AssetBundle.LoadFromFile(path), path);
                    break;
                case LoadAssetMode.Async:
                    mCreateRequest = AssetBundle.LoadFromFileAsync(path);
                    mRunner = CoroutineManager.StartNew(wait(mCreateRequest, path));
                    break;
                default:
                    // Any Mode value other than the two named ones throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void finish(AssetBundle assetBundle, string path)
        {
            if (assetBundle == null)
            {
                // The message carries the path that was tried. Result stays null, so IsOk is
                // false.
                Finish("load asset bundle failed " + path);
                return;
            }

            Finish(null, assetBundle);
        }

        private IEnumerator wait(AssetBundleCreateRequest req, string path)
        {
            yield return req;
            finish(req.assetBundle, path);
        }
    }
}
