using System.Collections;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Runs coroutines on one hidden object of its own that is kept across scene loads, so code
    /// that is not a MonoBehaviour can start them.
    /// </summary>
    public static class CoroutineManager
    {
        private static Runner mRunner;

        public static Coroutine StartNew(IEnumerator routine)
        {
            return getRunner().StartCoroutine(routine);
        }

        public static void Stop(Coroutine coroutine)
        {
            if (coroutine != null && mRunner != null)
            {
                mRunner.StopCoroutine(coroutine);
            }
        }

        private static Runner getRunner()
        {
            // Made again if its object was destroyed.
            if (mRunner == null)
            {
                var gameObject = new GameObject("CoroutineManager");
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(gameObject);
                mRunner = gameObject.AddComponent<Runner>();
            }

            return mRunner;
        }

        private class Runner : MonoBehaviour
        {
        }
    }
}
