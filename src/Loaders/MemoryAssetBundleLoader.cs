/*
 * Builds an AssetBundle from a byte array set by SetBytes, either at once or through an async
 * create request that a coroutine polls each frame, and hands the bundle to Finish as the loader's
 * result. The byte array is released once the load ends. Disposing stops the coroutine and unloads
 * the bundle with Unload(true), which also destroys objects already loaded from it.
 */
using System;
using System.Collections;
using Blaze.Logging;
using UnityEngine;

namespace Blaze.Loaders
{
    public class MemoryAssetBundleLoader : AssetLoaderBase
    {
        private static readonly Log mLog = LogManager.GetLogger(typeof(MemoryAssetBundleLoader));

        private byte[] mBytes;

        private AssetBundleCreateRequest mCreateRequest;

        private Coroutine mRunner;

        public AssetBundle AssetBundle { get { return (AssetBundle) Result; } }

        /// <summary>
        /// Zero in sync mode, where no request is made, and before an async start; otherwise it is
        /// the request's own 0 to 1 progress.
        /// </summary>
        public override float Progress
        {
            get
            {
                if (mCreateRequest == null)
                {
                    return 0f;
                }

                return mCreateRequest.progress;
            }
        }

        public MemoryAssetBundleLoader SetBytes(byte[] bytes)
        {
            mBytes = bytes;
            return this;
        }

        protected override void OnDispose()
        {
            if (mRunner != null)
            {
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

            mBytes = null;

            base.OnDispose();
        }

        protected override void OnStart()
        {
            switch (Mode)
            {
                case LoadAssetMode.Sync:
                    var assetBundle = AssetBundle.LoadFromMemory(mBytes);
                    // A null bundle turns into an error message and a null result.
                    Finish(assetBundle == null ? "load from memory failed" : null, assetBundle);
                    mBytes = null;
                    break;
                case LoadAssetMode.Async:
                    mCreateRequest = AssetBundle.LoadFromMemoryAsync(mBytes);
                    // A request that could not be made ends the load at once with an error.
                    if (mCreateRequest == null)
                    {
                        mLog.Error("[MemoryAssetBundleLoader]create from memory failed " + Uri);
                        Finish("create from memory failed");
                        return;
                    }
                    // The coroutine handle is kept so OnDispose can stop it before it calls
                    // Finish.
                    mRunner = CoroutineManager.StartNew(wait(mCreateRequest));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private IEnumerator wait(AssetBundleCreateRequest req)
        {
            while (!req.isDone)
            {
                yield return null;
            }
            Finish(req.assetBundle == null ? "create from memory failed" : null, req.assetBundle);
            mBytes = null;
        }
    }
}
