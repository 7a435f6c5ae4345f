/*
 * Builds an AssetBundle from a Stream set by SetStream, either at once or through an async create
 * request that a coroutine polls each frame, and hands the bundle to Finish as the loader's
 * result. Disposing stops that coroutine and unloads the bundle with Unload(true), which also
 * destroys objects already loaded from it. It then drops the stream reference without closing the
 * stream.
 */
using System;
using System.Collections;
using System.IO;
using Blaze.Logging;
using UnityEngine;

namespace Blaze.Loaders
{
    public class StreamAssetBundleLoader : AssetLoaderBase
    {
        private static readonly Log mLog = LogManager.GetLogger(typeof(StreamAssetBundleLoader));

        private AssetBundleCreateRequest mCreateRequest;
        private Coroutine                mRunner;
        private Stream                   mStream;

        public AssetBundle AssetBundle { get { return (AssetBundle) Result; } }

        /// <summary>
        /// Zero in sync mode, where no request exists, and before an async start; otherwise it is
        /// the request's 0 to 1 progress.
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

        public StreamAssetBundleLoader SetStream(Stream stream)
        {
            mStream = stream;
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

            mStream = null;

            base.OnDispose();
        }

        protected override void OnStart()
        {
            switch (Mode)
            {
                case LoadAssetMode.Sync:
                    var assetBundle = AssetBundle.LoadFromStream(mStream);
                    // A null bundle becomes an error message with a null result; the stream stays
                    // referenced until dispose.
                    Finish(assetBundle == null ? "load from stream failed" : null, assetBundle);
                    break;
                case LoadAssetMode.Async:
                    mCreateRequest = AssetBundle.LoadFromStreamAsync(mStream);
                    if (mCreateRequest == null)
                    {
                        mLog.Error("[StreamAssetBundleLoader]create from stream failed " + Uri);
                        Finish("create from stream failed");
                        return;
                    }
                    // Kept so OnDispose can stop the poll before it calls Finish.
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

            // Runs on the first frame the request reports done, so Finish comes at most one frame
            // late.
            Finish(req.assetBundle == null ? "create from stream failed" : null, req.assetBundle);
        }
    }
}
