// Stand-in for the Unity engine (not Unity's code): the frame loop, coroutines and their yield
// instructions, and Time. Engine is the stand-in's own driver: a host (the example or a test)
// calls Load once and then runs frames, playing the part the engine's player loop plays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Seconds of game time each frame advances.</summary>
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> mObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> mPendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Object> mPendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> mCoroutines = new List<Coroutine>();
        internal static readonly List<Action> mFrameStartActions = new List<Action>();
        private static readonly HashSet<Assembly> mLoaded = new HashSet<Assembly>();

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the assemblies, once each.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies.Where(a => mLoaded.Add(a)))
            {
                var methods = assembly.GetTypes()
                                      .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                      .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false));
                foreach (var method in methods) method.Invoke(null, null);
            }
        }

        /// <summary>One frame: scene loads, Start, coroutines, end of frame, then the destroys.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            // Unity's Time.time follows the clock. Here it grows by exactly FrameTime each frame,
            // however long the frame takes, so a WaitForSeconds(1) ends after about 60 frames.
            Time.time += FrameTime;

            var actions = mFrameStartActions.ToArray();
            mFrameStartActions.Clear();
            foreach (var action in actions) action();

            var starts = mPendingStarts.ToArray();
            mPendingStarts.Clear();
            foreach (var behaviour in starts)
            {
                if (behaviour == null || behaviour.mStarted) continue;
                if (!behaviour.enabled) { mPendingStarts.Add(behaviour); continue; }
                behaviour.mStarted = true;
                behaviour.Send("Start");
            }

            resume(c => !(c.mWaitingFor is WaitForEndOfFrame));
            resume(c => c.mWaitingFor is WaitForEndOfFrame);

            var destroys = mPendingDestroys.ToArray();
            mPendingDestroys.Clear();
            foreach (var obj in destroys) obj.DestroyNow();
        }

        public static void RunFrames(int count)
        {
            for (var i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until the condition holds; false when it still fails after the timeout (real seconds).</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Frame();
                Thread.Sleep(1);
            }
            return true;
        }

        private static void resume(Func<Coroutine, bool> phase)
        {
            mCoroutines.RemoveAll(c => c.IsDone || c.mOwner == null);
            foreach (var coroutine in mCoroutines.Where(phase).ToArray())
            {
                if (!coroutine.IsDone && coroutine.mOwner != null && coroutine.IsReady()) coroutine.Resume();
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float mSeconds;

        public WaitForSeconds(float seconds) { mSeconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour mOwner;
        internal object mWaitingFor;
        private readonly IEnumerator mRoutine;
        private float mResumeAt;
        private int mYieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            mOwner = owner;
            mRoutine = routine;
        }

        internal bool IsDone { get; set; }

        internal bool IsReady()
        {
            var coroutine = mWaitingFor as Coroutine;
            if (coroutine != null) return coroutine.IsDone;
            var operation = mWaitingFor as AsyncOperation;
            if (operation != null) return operation.isDone;
            if (mWaitingFor is WaitForSeconds) return Time.time >= mResumeAt;
            // null or anything else waits for the next frame; end of frame is the same frame.
            return mWaitingFor is WaitForEndOfFrame || Time.frameCount > mYieldFrame;
        }

        internal void Resume()
        {
            try
            {
                if (!mRoutine.MoveNext())
                {
                    IsDone = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                IsDone = true;
                Debug.LogException(ex);
                return;
            }

            mWaitingFor = mRoutine.Current;
            mYieldFrame = Time.frameCount;
            var wait = mWaitingFor as WaitForSeconds;
            if (wait != null) mResumeAt = Time.time + wait.mSeconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public virtual float progress { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}
