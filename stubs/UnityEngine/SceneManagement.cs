// Stand-in for the Unity engine (not Unity's code): the scene manager records loaded scenes by
// name; no scene files exist. A load takes effect at the start of the next frame; a single load
// destroys every object not kept with DontDestroyOnLoad, as in the engine. Until then the scene
// can be found by name, not yet loaded. Unloading an invalid scene throws, as in the engine.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get { return name != null && SceneManager.mLoaded.Contains(name); } }

        public bool IsValid() { return name != null; }
    }

    public static class SceneManager
    {
        internal static readonly List<string> mLoaded = new List<string>();
        private static readonly List<string> mPending = new List<string>();

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadSceneAsync(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var operation = new AsyncOperation();
            mPending.Add(sceneName);
            Engine.mFrameStartActions.Add(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    mLoaded.Clear();
                    foreach (var go in Engine.mObjects.Where(o => !o.mDontDestroyOnLoad).ToArray()) go.DestroyNow();
                }
                mPending.Remove(sceneName);
                mLoaded.Add(sceneName);
                operation.progress = 1;
                operation.isDone = true;
            });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid()) throw new System.ArgumentException("Scene to unload is invalid");
            mLoaded.Remove(scene.name);
            return new AsyncOperation { progress = 1, isDone = true };
        }

        public static Scene GetSceneByName(string name)
        {
            return mLoaded.Contains(name) || mPending.Contains(name) ? new Scene { name = name } : new Scene();
        }
    }
}
