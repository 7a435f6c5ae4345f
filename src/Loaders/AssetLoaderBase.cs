using System;
using System.Collections.Generic;

namespace Blaze.Loaders
{
    /// <summary>
    /// The base of every loader: a Uri to load, a mode, and the result or error once finished.
    /// </summary>
    public abstract class AssetLoaderBase
    {
        private readonly List<Action> mFinishCallbacks = new List<Action>();
        private          bool         mIsStarted;

        public string        Error          { get; private set; }
        public bool          IsDisposed     { get; private set; }
        public bool          IsDone         { get; private set; }
        public bool          IsOk           { get { return IsDone && string.IsNullOrEmpty(Error); } }
        public bool          IsSightlyError { get; private set; }
        public LoadAssetMode Mode           { get; set; }
        public virtual float Progress       { get { return IsDone ? 1f : 0f; } }
        public object        Result         { get; private set; }
        public string        Uri            { get; internal set; }

        /// <summary>
        /// Sets the result and runs the callbacks given through OnFinish.
        /// </summary>
        public void Finish(string error, object result = null, bool isSightlyError = false)
        {
            Error          = error;
            Result         = result;
            IsSightlyError = isSightlyError;
            IsDone         = true;

            var callbacks = mFinishCallbacks.ToArray();
            mFinishCallbacks.Clear();
            foreach (var callback in callbacks)
            {
                callback();
            }
        }

        /// <summary>
        /// Called by the pool when the last holder puts the loader back; disposes it.
        /// </summary>
        public virtual void OnPut()
        {
            dispose();
        }

        /// <summary>
        /// Runs OnStart the first time only.
        /// </summary>
        public void Start()
        {
            if (mIsStarted)
            {
                return;
            }

            mIsStarted = true;
            OnStart();
        }

        internal void AddFinishCallback(Action callback)
        {
            if (IsDone)
            {
                callback();
                return;
            }

            mFinishCallbacks.Add(callback);
        }

        protected virtual void OnDispose()
        {
        }

        protected abstract void OnStart();

        private void dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            mFinishCallbacks.Clear();
            OnDispose();
        }
    }
}
