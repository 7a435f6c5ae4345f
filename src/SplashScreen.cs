/*
 * Shows a splash scene loaded additively and reports when it may be skipped. Initialize loads the
 * scene in a coroutine, and Instance stays null until a frame later. Dispose unloads that scene
 * and clears Instance.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Blaze
{
    public class SplashScreen : MonoBehaviour
    {
        public float Duration;

        public static SplashScreen Instance { get; private set; }

        public bool IsSkippable
        {
            // With Duration 3 and Start at time 1.0, this turns true after time 4.0, or at once
            // after MarkAsSkippable.
            get { return mIsMarkedSkippable || Time.time - mBeginTime > Duration; }
        }

        public static void Initialize()
        {
            CoroutineManager.StartNew(init());
        }

        public void Dispose()
        {
            SceneManager.UnloadSceneAsync(mScene);

            Instance = null;
        }

        public void MarkAsSkippable()
        {
            mIsMarkedSkippable = true;
        }

        protected void Start()
        {
            mBeginTime = Time.time;
        }

        public const string SceneName = "SplashScreen";

        private static IEnumerator init()
        {
            SceneManager.LoadScene(SceneName, LoadSceneMode.Additive);

            // LoadScene finishes on the next frame, so the scene's objects are only searched for
            // after this yield.
            yield return null;

            var scene = SceneManager.GetSceneByName(SceneName);

            Instance = FindObjectOfType<SplashScreen>();

            Instance.mScene = scene;
        }

        private float mBeginTime;
        private bool mIsMarkedSkippable;
        private Scene mScene;
    }
}
