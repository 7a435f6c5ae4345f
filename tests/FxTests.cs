using System.Collections.Generic;
using System.Linq;
using Blaze.FX;
using UnityEngine;
using Xunit;

namespace Blaze.Tests
{
    public class FxTests : EngineTest
    {
        /// <summary>
        /// Every row is the same, so any row can be checked. With width 12, columns 0 to 5 (i % 12
        /// &lt; 6) are black and columns 6 to 11 are white, putting the edge between columns 5 and
        /// 6.
        /// </summary>
        private static Color32[] edge(int width, int height)
        {
            // Left half black, right half white.
            return Enumerable.Range(0, width * height)
                             .Select(i => i % width < width / 2 ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255))
                             .ToArray();
        }

        /// <summary>
        /// Takes the red channel of one row; with width 12, row 1 covers pixels 12 to 23.
        /// </summary>
        private static int[] red(Color32[] pixels, int row, int width) => pixels.Skip(row * width).Take(width).Select(p => (int)p.r).ToArray();

        [Fact]
        public void StackBlurSmoothsAnEdgeByTheRadius()
        {
            // The same StackBlur object is used first with radius 0, which must leave the edge
            // untouched, then with radius 2 and then radius 5.
            var blur = new StackBlur(12, 3, 2);
            var pixels = edge(12, 3);
            blur.Apply(pixels, 0);
            Assert.Equal(edge(12, 3), pixels);

            // At radius 2 only columns 4 to 7 change (28, 85, 170, 226), two columns on each side
            // of the edge; the rest stay at 0 or 255.
            blur.Apply(pixels, 2);
            Assert.Equal(new[] { 0, 0, 0, 0, 28, 85, 170, 226, 255, 255, 255, 255 }, red(pixels, 1, 12));

            // Above the planned maximum the tables grow and the edge spreads further.
            var wide = edge(12, 3);
            // Radius 5 is above the 2 given at construction, yet the blur still runs and changes
            // columns 1 to 10, so the effect reaches further than at radius 2.
            blur.Apply(wide, 5);
            Assert.Equal(new[] { 0, 7, 21, 42, 70, 106, 148, 184, 212, 233, 247, 255 }, red(wide, 1, 12));
        }

        [Fact]
        public void TextureBlurGivesTheRendererABlurredScaledCopy()
        {
            var original = new Texture2D(16, 8);
            original.SetPixels32(edge(16, 8));
            var shared = new Material { mainTexture = original };
            var quad = new GameObject("Quad");
            var renderer = quad.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shared;
            var effect = quad.AddComponent<TextureBlurStaticEffect>();
            // A SampleLevel of 0.5 gives the 8x4 texture asserted below from the 16x8 original;
            // the edge then sits between columns 3 and 4 of the smaller row.
            effect.SampleLevel = 0.5f;
            effect.Strengh = 1;

            Engine.Frame();

            var blurred = (Texture2D)renderer.material.mainTexture;
            Assert.NotSame(shared, renderer.material);
            // The shared material and its texture must come through unchanged: the blur works on a
            // copy, not on the original pixels.
            Assert.Same(original, shared.mainTexture);
            Assert.Equal(edge(16, 8), original.GetPixels32());
            Assert.Equal((8, 4), (blurred.width, blurred.height));
            Assert.Equal(new[] { 0, 0, 0, 63, 191, 255, 255, 255 }, red(blurred.GetPixels32(), 0, 8));
        }

        /// <summary>
        /// Clones each array it is handed, so whatever later happens to that array doesn't change
        /// what was recorded.
        /// </summary>
        private class RecordingScreenBlur : ScreenBlurStaticEffect
        {
            public readonly List<Color32[]> Processed = new List<Color32[]>();

            protected override void OnPostProcess(Color32[] pixels) => Processed.Add((Color32[])pixels.Clone());
        }

        [Fact]
        public void ScreenBlurCapturesTheCamerasInDepthOrder()
        {
            // With an 80x40 screen, the capture asserted below is 10x5.
            Screen.SetResolution(80, 40, false);
            var top = new GameObject("Top").AddComponent<Camera>();
            top.depth = 1;
            top.backgroundColor = new Color32(200, 0, 0, 255);
            var bottom = new GameObject("Bottom").AddComponent<Camera>();
            bottom.backgroundColor = new Color32(0, 0, 200, 255);
            // Only the bottom camera has a target of its own; the asserts after the frame check
            // that it gets that target back and that the top camera is left with none.
            var own = new RenderTexture(4, 2, 0);
            bottom.targetTexture = own;

            var panel = new GameObject("Panel");
            var renderer = panel.AddComponent<MeshRenderer>();
            var effect = panel.AddComponent<RecordingScreenBlur>();
            effect.Material = new Material();
            // The panel's renderer is off as soon as the effect is added, and the frame turns it
            // back on once a capture is ready.
            Assert.False(renderer.enabled);

            Engine.Frame();

            var texture = (Texture2D)effect.Material.mainTexture;
            Assert.True(renderer.enabled);
            Assert.Equal((10, 5), (texture.width, texture.height));
            Assert.Null(top.targetTexture);
            Assert.Same(own, bottom.targetTexture);
            // The higher camera renders last, so its colour is what the capture holds.
            Assert.All(effect.Processed.Single(), p => Assert.Equal((200, 0, 0), (p.r, p.g, p.b)));

            // A second frame with nothing changed processes nothing new; setting Strength makes
            // the next frame capture and process again.
            Engine.Frame();
            Assert.Single(effect.Processed);
            effect.Strength = 3;
            Engine.Frame();
            Assert.Equal(2, effect.Processed.Count);
        }
    }
}
