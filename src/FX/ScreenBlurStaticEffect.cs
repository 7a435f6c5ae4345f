/*
 * Shows a blurred still of the current screen. Every camera in Camera.allCameras is rendered in
 * depth order into a downscaled temporary render texture, which is read back into Texture and set
 * as the material's main texture. A coroutine then blurs a copy of those pixels with StackBlur
 * whenever Strength changes, uploads the result and shows the mesh renderer. OnEnable starts that
 * coroutine through CoroutineManager and OnDisable stops it, and Awake must run first to fetch the
 * MeshRenderer. Subclasses can alter the blurred pixels in OnPostProcess before upload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Blaze.Logging;
using UnityEngine;

namespace Blaze.FX
{
    public class ScreenBlurStaticEffect : MonoBehaviour
    {
        [Range(0, 20)]
        public int MaxStrength = 20;

        public Material Material;
        [Range(0.1f, 1f)]
        public float SampleLevel = 0.125f;
        public float Strength;

        private static Log mLog = LogManager.GetLogger(typeof(ScreenBlurStaticEffect));
        private readonly List<Camera> mCameras = new List<Camera>();
        private Coroutine mCoroutine;
        private int mDisableAtFrame = -1;
        private bool mIsInitialized;
        private bool mIsQuit;
        private float mLastStrength = -1;
        private MeshRenderer mMeshRenderer;
        private Color32[] mModifiedPixels;
        private Color32[] mPixels;
        private RenderTexture mRenderTexture;
        private StackBlur mStackBlur;

        protected bool ShouldApplyEffect
        {
            // False only when OnDisable ran in this same frame and a capture already exists, so a
            // disable followed by an enable within one frame keeps the old capture and strength
            // instead of capturing again.
            get { return mDisableAtFrame != Time.frameCount || !mIsInitialized; }
        }

        protected Texture2D Texture { get; private set; }

        protected virtual void OnDisable()
        {
            mDisableAtFrame = Time.frameCount;

            if (mIsQuit) {
                return;
            }

            if (mCoroutine == null) {
                return;
            }

            CoroutineManager.Stop(mCoroutine);
        }

        protected virtual void OnEnable()
        {
            if (ShouldApplyEffect) {
                // Hidden until the coroutine has uploaded the first blurred image of the new
                // capture.
                mMeshRenderer.enabled = false;
                Strength = 0;
                // So the new capture is uploaded even when the last strength was 0 too.
                mLastStrength = -1;
            }

            mCoroutine = CoroutineManager.StartNew(applyEffect());
        }

        protected virtual void OnPostProcess(Color32[] pixels)
        {
        }

        /// <summary>
        /// Orders ascending by depth, so lower cameras render first and higher ones draw over them;
        /// comparing the float difference keeps fractional depths such as 0.5 and 0 apart.
        /// </summary>
        private static int sortByDepth(Camera a, Camera b)
        {
            if (a.depth - b.depth > 0) {
                return 1;
            } else if (a.depth - b.depth < 0) {
                return -1;
            } else {
                return 0;
            }
        }


        private IEnumerator applyEffect()
        {
            if (ShouldApplyEffect) {
                // The capture waits until the current frame has finished rendering.
                yield return YielderFactory.WaitForEndOfFrame();
                initializeEffect();
            }


            while (true) {
                if (mLastStrength != Strength) {
                    // Each blur starts from the untouched capture in mPixels, so changing Strength
                    // from 10 to 5 gives a radius-5 blur, not one stacked on the earlier result.
                    Array.Copy(mPixels, mModifiedPixels, mPixels.Length);
                    // Strength is truncated to an int; below 1 StackBlur leaves the copy
                    // unchanged, so the plain capture is shown.
                    mStackBlur.Apply(mModifiedPixels, (int)Strength);

                    mMeshRenderer.enabled = true;

                    OnPostProcess(mModifiedPixels);

                    Texture.SetPixels32(mModifiedPixels);
                    Texture.Apply();

                    mLastStrength = Strength;

                    yield return null;
                } else {
                    // nothing change
                    yield return null;
                }
            }
        }

        private void Awake()
        {
            mMeshRenderer = GetComponent<MeshRenderer>();
        }

        private void initializeEffect()
        {
            // For a 1920x1080 screen at SampleLevel 0.125 this is 240x135.
            var width = (int)(Screen.width * SampleLevel);
            var height = (int)(Screen.height * SampleLevel);

            if (Texture == null || Texture.width != width || Texture.height != height) {
                // The texture, render target and blur buffers are made again when the screen size
                // changed since the last capture.
                Destroy(Texture);
                RenderTexture.ReleaseTemporary(mRenderTexture);
                mRenderTexture = null;
                mModifiedPixels = null;
                Texture = new Texture2D(width, height, TextureFormat.RGB24, false);
                // StackBlur buffers are sized to the texture, so they must be rebuilt along with
                // it.
                mStackBlur = new StackBlur(Texture.width, Texture.height, MaxStrength);
            }

            // 渲染背景
            mCameras.Clear();
            mCameras.AddRange(Camera.allCameras);
            mCameras.Sort(sortByDepth);

            if (mRenderTexture == null) {
                mRenderTexture = RenderTexture.GetTemporary(width, height);
            }

            // ReadPixels below reads from whichever render texture is active, here the one the
            // cameras draw into.
            RenderTexture.active = mRenderTexture;

            for (var i = 0; i < mCameras.Count; ++i) {
                var camera = mCameras[i];
                var targetTexture = camera.targetTexture;
                camera.targetTexture = mRenderTexture;
                camera.Render();
                // Each camera's own target is set back right after rendering, the screen's being
                // null.
                camera.targetTexture = targetTexture;
            }

            Texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            Texture.Apply();

            // Setting the active target to null restores the screen as the render target.
            RenderTexture.active = null;

            Material.mainTexture = Texture;

            // mPixels keeps the unblurred capture; mModifiedPixels is the scratch copy each blur
            // works on and only needs allocating once per size.
            mPixels = Texture.GetPixels32();

            if (mModifiedPixels == null) {
                mModifiedPixels = new Color32[mPixels.Length];
            }

            mIsInitialized = true;
        }

        private void OnApplicationQuit()
        {
            mIsQuit = true;
        }

        private void OnDestroy()
        {
            // Releases the temporary render texture and destroys the texture created in
            // initializeEffect.
            RenderTexture.ReleaseTemporary(mRenderTexture);
            Destroy(Texture);
        }
    }
}
