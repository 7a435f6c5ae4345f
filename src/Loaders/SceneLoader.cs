/*
 * Loads a scene stored in an asset bundle, named by a Uri such as "ui:Login", which gives bundle
 * "ui" and scene "Login". A coroutine first loads the bundle through a pooled AssetBundleLoader,
 * then loads the scene by name in single or additive mode and finishes with the Scene as result.
 * Putting this loader back in the pool unloads that scene and returns the bundle loader to the
 * pool.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Blaze.Loaders
{
    public class SceneLoader : AssetLoaderBase
    {
        private AssetBundleLoader mAssetBundleLoader;
        private float             mLoadSceneProgress;
        private Scene             mLoadedScene;

        public string           AssetBundleName { get; private set; }
        public LoadSceneMode    LoadSceneMode   { get; set; }
        /// <summary>
        /// Averages the two stages while a bundle loader is held; e.g. bundle at 1 and scene at 0.4
        /// give (1 + 0.4) / 2 = 0.7.
        /// </summary>
        public override float   Progress
        {
            get
            {
                if (mAssetBundleLoader != null)
                {
                    return (mAssetBundleLoader.Progress + mLoadSceneProgress) / 2f;
                }

                return mLoadSceneProgress;
            }
        }
        public string           SceneName       { get; private set; }

        public SceneLoader AsAdditive()
        {
            LoadSceneMode = LoadSceneMode.Additive;
            return this;
        }

        public SceneLoader AsSingle()
        {
            LoadSceneMode = LoadSceneMode.Single;
            return this;
        }

        public override void OnPut()
        {
            base.OnPut();
            // No scene to unload while it is still loading or after a failure.
            if (mLoadedScene.IsValid())
            {
                SceneManager.UnloadSceneAsync(mLoadedScene);
            }
            if (mAssetBundleLoader != null)
            {
                AssetLoaderPool.Put(mAssetBundleLoader);
                mAssetBundleLoader = null;
            }
        }

        protected override void OnStart()
        {
            // The Uri must contain ':'; without one strings[1] throws, and any text after a second
            // ':' is ignored.
            string[] strings = Uri.Split(new []{':'});
            AssetBundleName = strings[0];
            SceneName       = strings[1];

            CoroutineManager.StartNew(loadFromAssetBundle());
        }

        private IEnumerator loadFromAssetBundle()
        {
            mAssetBundleLoader      = AssetLoaderPool.Get<AssetBundleLoader>(AssetBundleName);
            // The bundle loads in the same sync or async mode as this loader.
            mAssetBundleLoader.Mode = Mode;
            mAssetBundleLoader.Start();
            
            while (!mAssetBundleLoader.IsDone)
            {
                yield return null;

                // Put back meanwhile: the bundle loader is already back in the pool.
                if (IsDisposed)
                {
                    yield break;
                }
            }

            if (!mAssetBundleLoader.IsOk)
            {
                Finish(mAssetBundleLoader.Error);
                yield break;
            }

            // Yielding the nested coroutine keeps this one alive until the scene stage ends.
            yield return CoroutineManager.StartNew(loadScene());
        }

        private IEnumerator loadScene()
        {
            if (Mode == LoadAssetMode.Sync)
            {
                SceneManager.LoadScene(SceneName, LoadSceneMode);
            }
            else
            {
                var operation = SceneManager.LoadSceneAsync(SceneName, LoadSceneMode);
                while (!operation.isDone)
                {
                    mLoadSceneProgress = operation.progress;
                    yield return null;
                }
            }

            // Set to 1 here because the async loop exits before reading the final progress, and
            // the sync path sets none.
            mLoadSceneProgress = 1f;
            // This handle is what OnPut unloads later.
            mLoadedScene = SceneManager.GetSceneByName(SceneName);
            // Put back while the scene loaded: nothing holds it any more.
            if (IsDisposed)
            {
                SceneManager.UnloadSceneAsync(mLoadedScene);
                yield break;
            }

            Finish(null, mLoadedScene);
        }
    }
}
