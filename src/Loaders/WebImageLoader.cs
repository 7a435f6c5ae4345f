/*
 * Loads a web image as a Texture2D with a file cache in a webimage folder under the temporary
 * cache path, one file per URL named by the MD5 hash of its UTF-8 bytes. When that file exists, it
 * is decoded directly in sync mode or read by a file texture request in async mode. Otherwise a
 * pooled UnityWebRequestTextureLoader downloads the image, always async; its bytes are cached
 * unless SetCache(false) was called, and its texture becomes the result. Sprite builds a sprite
 * over the whole texture on first use and keeps it. Disposing returns the pooled loader, stops the
 * local coroutine and releases a pending local request.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Blaze.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Blaze.Loaders
{
    public class WebImageLoader : AssetLoaderBase
    {
        private const    string          mCacheImageDirectoryName = "webimage";
        private static   readonly Log    mLog = LogManager.GetLogger(typeof(WebImageLoader));

        /// <summary>
        /// One shared hash object serves every loader instance.
        /// </summary>
        private static readonly MD5 mMd5 = MD5.Create();
        private                 bool mShouldCache = true;

        private string                     mCachePath;
        private Coroutine                  mCoroutine;
        private UnityWebRequest            mLocalRequest;
        /// <summary>
        /// Zero unless SetMaxRetry is called; it is handed to the remote loader.
        /// </summary>
        private int                        mMaxRetry;
        private Sprite                     mSprite;
        private UnityWebRequestTextureLoader mWebTextureLoader;

        public Sprite Sprite
        {
            get
            {
                if (mSprite != null)
                {
                    return mSprite;
                }

                if (Texture2D == null)
                {
                    return null;
                }

                // Whole-texture rect, centre pivot and 100 pixels per unit; e.g. a 256x128 texture
                // gives a 2.56 by 1.28 unit sprite.
                mSprite = Sprite.Create(Texture2D,
                    new Rect(0, 0, Texture2D.width, Texture2D.height),
                    new Vector2(0.5f, 0.5f),
                    100f,
                    0u,
                    SpriteMeshType);
                return mSprite;
            }
        }

        public SpriteMeshType SpriteMeshType { get; set; }

        public Texture2D Texture2D { get { return Result as Texture2D; } }

        public WebImageLoader SetCache(bool shouldCache)
        {
            mShouldCache = shouldCache;
            return this;
        }

        public WebImageLoader SetMaxRetry(int max)
        {
            mMaxRetry = max;
            return this;
        }

        protected override void OnDispose()
        {
            if (mWebTextureLoader != null)
            {
                AssetLoaderPool.Put(mWebTextureLoader);
                mWebTextureLoader = null;
            }

            if (mCoroutine != null)
            {
                CoroutineManager.Stop(mCoroutine);
                mCoroutine = null;
            }

            if (mLocalRequest != null)
            {
                mLocalRequest.Dispose();
                mLocalRequest = null;
            }

            mSprite       = null;
            mCachePath    = null;

            base.OnDispose();
        }

        protected override void OnStart()
        {
            // One URL always gives the same cache file name, so a later load of it finds the file.
            string hash = calculateHashString(Uri);
            string fileName = mCacheImageDirectoryName + "/" + hash;

            mCachePath = PathUtility.GetTemporaryCachePath(fileName);

            if (File.Exists(mCachePath))
            {
                loadFromLocal();
            }
            else
            {
                loadFromRemote();
            }
        }

        private static string calculateHashString(string url)
        {
            // UTF-8, so URLs that differ only in characters outside ASCII get cache files of their
            // own; an ASCII URL gives the same bytes as in ASCII.
            var bytes = Encoding.UTF8.GetBytes(url);
            var computed = mMd5.ComputeHash(bytes);
            // Two lowercase hex characters per byte: the 16 MD5 bytes give 32 characters, and byte
            // 0x0f adds "0f".
            var builder = new StringBuilder(computed.Length * 2);
            for (int i = 0; i < computed.Length; i++)
            {
                builder.AppendFormat("{0:x2}", computed[i]);
            }
            return builder.ToString();
        }

        private void cacheToFileIfNecessary(byte[] bytes)
        {
            if (!mShouldCache)
            {
                return;
            }

            string directory = Path.GetDirectoryName(mCachePath);
            try
            {
                FileUtility.EnsureDirectory(directory);
                File.WriteAllBytes(mCachePath, bytes);
            }
            catch (Exception ex)
            {
                mLog.Error("[WebImageLoader]缓存文件失败 url=" + Uri + " file=" + mCachePath + " error=" + ex.Message);
            }
        }

        private void loadFromLocal()
        {
            if (Mode == LoadAssetMode.Sync)
            {
                byte[] bytes = File.ReadAllBytes(mCachePath);
                // LoadImage gives the texture the size and format of the decoded data, and true
                // marks it non-readable after upload.
                var texture2D = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // A cache file that does not decode is removed, so the next load downloads again.
                if (!texture2D.LoadImage(bytes, true))
                {
                    File.Delete(mCachePath);
                    Finish("load image failed " + mCachePath);
                    return;
                }
                Finish(null, texture2D);
            }
            else
            {
                mCoroutine = CoroutineManager.StartNew(loadFromLocalAsync());
            }
        }

        private IEnumerator loadFromLocalAsync()
        {
            // Kept so that a dispose while it runs disposes it too.
            UnityWebRequest request = mLocalRequest = UnityWebRequestTexture.GetTexture(mCachePath, true);
            request.url = request.url.Replace("http://localhost", "file://");
            yield return request.SendWebRequest();
            // Cleared once done so a later dispose leaves it alone; it is disposed at the end of
            // this coroutine.
            mLocalRequest = null;
            if (string.IsNullOrEmpty(request.error))
            {
                var texture2D = ((DownloadHandlerTexture)request.downloadHandler).texture;
                Finish(null, texture2D);
            }
            else
            {
                Finish(request.error);
            }

            request.Dispose();
        }

        private void loadFromRemote()
        {
            mWebTextureLoader = AssetLoaderPool.Get<UnityWebRequestTextureLoader>(Uri)
                .SetMaxRetry(mMaxRetry)
                .AsAsync()
                .OnFinish((loader) =>
                {
                    // A result that arrives after this loader was disposed is ignored.
                    if (IsDisposed)
                    {
                        return;
                    }

                    if (!loader.IsOk)
                    {
                        Finish(loader.Error, null, loader.IsSightlyError);
                    }
                    else
                    {
                        // The file is written before Finish, so callbacks run with the cache in
                        // place unless the write failed.
                        cacheToFileIfNecessary(loader.Bytes);
                        Finish(loader.Error, loader.Texture2D);
                    }
                })
                .FluentStart();
        }
    }
}
