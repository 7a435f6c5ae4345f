using System;
using System.Collections;
using System.Collections.Concurrent;
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Takes actions from any thread and runs them on the main thread in a later frame.
    /// </summary>
    public static class MainThreadFiber
    {
        private static readonly ConcurrentQueue<Action> mActions = new ConcurrentQueue<Action>();

        public static void Execute(Action action)
        {
            mActions.Enqueue(action);
        }

        [RuntimeInitializeOnLoadMethod]
        private static void initialize()
        {
            CoroutineManager.StartNew(pump());
        }

        private static IEnumerator pump()
        {
            while (true)
            {
                yield return null;

                Action action;
                while (mActions.TryDequeue(out action))
                {
                    action();
                }
            }
        }
    }
}
