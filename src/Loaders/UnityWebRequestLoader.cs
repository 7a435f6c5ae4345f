/*
 * Downloads a Uri with UnityWebRequest, putting every started loader in one static queue that a
 * single shared worker coroutine drains, starting at most one queued loader per frame. A Uri that
 * is not http resolves to a file URL under the persistent data path when that file exists, else to
 * the streaming assets path. A failed request is disposed and the loader queued again after a wait
 * of one second per attempt so far, up to MaxRetry times. Success finishes with the request itself
 * as the result, whose download handler data backs Bytes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Blaze.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Blaze.Loaders
{
    public class UnityWebRequestLoader : AssetLoaderBase
    {
        private static readonly Queue<UnityWebRequestLoader> mPendingLoaders = new Queue<UnityWebRequestLoader>();
        /// <summary>
        /// Set by the first OnStart; later starts only add to the queue.
        /// </summary>
        private static          Coroutine                    mWorkerCoroutine;
        private readonly        Log                          mLog = LogManager.GetLogger(typeof(UnityWebRequestLoader));
        private                 Coroutine                    mLoaderCoroutine;
        private                 int                          mRetryCount;

        public UnityWebRequestLoader()
        {
            MaxRetry = 3;
        }

        /// <summary>
        /// Null while no request exists, such as while queued, during a retry wait or after
        /// dispose.
        /// </summary>
        public byte[] Bytes { get { return UnityWebRequest?.downloadHandler.data; } }

        public int MaxRetry { get; set; }

        public UnityWebRequest UnityWebRequest { get; private set; }

        protected float RetryTime { get { return mRetryCount; } }

        public override void OnPut()
        {
        }

        protected virtual UnityWebRequest GetRequest()
        {
            return UnityWebRequest.Get(GetUrl());
        }

        protected string GetUrl()
        {
            // Any Uri starting with "http", https included, is used unchanged.
            if (Uri.StartsWith("http"))
            {
                return Uri;
            }

            string persistentDataPath = PathUtility.GetPersistentDataPath(Uri);
            if (File.Exists(persistentDataPath))
            {
                var builder = new System.Text.StringBuilder();
                // Android and the Windows editor get three slashes before the path, and other
                // platforms get two.
                if (Application.platform == RuntimePlatform.Android ||
                    Application.platform == RuntimePlatform.WindowsEditor)
                {
                    builder.Append("file:///");
                }
                else
                {
                    builder.Append("file://");
                }

                builder.Append(persistentDataPath);
                return builder.ToString();
            }

            return PathUtility.GetStreamingAssetsPath(Uri);
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            if (mLoaderCoroutine != null)
            {
                CoroutineManager.Stop(mLoaderCoroutine);
            }

            // Reset so the next start gets the full MaxRetry again.
            mRetryCount      = 0;
            UnityWebRequest?.Dispose();
            UnityWebRequest = null;
        }

        protected override void OnStart()
        {
            mPendingLoaders.Enqueue(this);
            if (mWorkerCoroutine == null)
            {
                mWorkerCoroutine = CoroutineManager.StartNew(work());
            }
        }

        protected virtual IEnumerator Run()
        {
            UnityWebRequest = GetRequest();
            UnityWebRequest.SendWebRequest();

            while (!UnityWebRequest.isDone)
            {
                yield return null;
            }

            if (!UnityWebRequest.isHttpError && !UnityWebRequest.isNetworkError)
            {
                Finish(null, UnityWebRequest);
            }
            else if (mRetryCount < MaxRetry)
            {
                // With MaxRetry 3, the waits after failures are 1, 2 and 3 seconds, and the fourth
                // failure finishes with the error.
                mRetryCount++;
                mLog.Warn(string.Format("[UnityWebRequestTextureLoader]下载错误，{0}秒后重试 uri={1} error={2}",
                    RetryTime,
                    Uri,
                    UnityWebRequest.error));
                // The failed request is released before the wait; GetRequest builds a fresh one
                // when the worker runs this loader again.
                UnityWebRequest.Dispose();
                UnityWebRequest = null;
                yield return YielderFactory.WaitForSeconds(RetryTime);
                mPendingLoaders.Enqueue(this);
            }
            else
            {
                string error = UnityWebRequest.error;
                bool isHttpError = UnityWebRequest.isNetworkError || UnityWebRequest.isHttpError;
                mLog.Warn(
                    string.Format("[UnityWebRequestTextureLoader]下载失败 retry={0} uri={1} error={2}",
                        mRetryCount,
                        Uri,
                        error));
                UnityWebRequest.Dispose();
                UnityWebRequest = null;
                Finish(error, null, isHttpError);
            }
        }

        private static IEnumerator work()
        {
            while (true)
            {
                yield return null;
                if (mPendingLoaders.Count == 0)
                {
                    continue;
                }
                // At most one loader starts per frame, in queue order, and one queued again during
                // a retry goes to the back.
                var loader = mPendingLoaders.Dequeue();
                // One disposed while it waited in the queue is dropped.
                if (loader.IsDisposed)
                {
                    continue;
                }
                loader.mLoaderCoroutine = CoroutineManager.StartNew(loader.Run());
            }
        }
    }
}
