// Stand-in for the Unity engine (not Unity's code): textures with real pixels, materials,
// renderers, cameras and the screen. No scene is drawn: Camera.Render fills its target with the
// camera's background colour. Rows of pixels run bottom to top, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] mPixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are always kept as Color32 with no
        /// mip levels, whereas Unity stores the texture in the requested format and builds a mip
        /// chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public bool isReadable { get; private set; } = true;

        public Color32[] GetPixels32() { return (Color32[])mPixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != mPixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, mPixels, colors.Length);
        }

        public void Apply() { Apply(true, false); }

        /// <summary>
        /// Unity uploads pixel changes to the GPU here. This stub keeps only one pixel array, so
        /// reads and writes take effect at once, and Apply only records makeNoLongerReadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            mPixels = new Color32[width * height];
            return true;
        }

        /// <summary>Copies a rectangle of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                {
                    mPixels[(destY + y) * width + destX + x] = from.mPixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }

        /// <summary>Decodes a PNG or JPEG and takes its size.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            Resize(image.Width, image.Height);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = ((height - 1 - y) * width + x) * 4;
                    mPixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            isReadable = !markNonReadable;
            return true;
        }

        internal override Object Clone()
        {
            var clone = (Texture2D)base.Clone();
            clone.mPixels = GetPixels32();
            return clone;
        }
    }

    public class RenderTexture : Texture
    {
        internal readonly Color32[] mPixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            mPixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// GetTemporary always makes a new texture, and ReleaseTemporary does nothing, while Unity
        /// reuses released temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Material : Object
    {
        public Material() { }

        public Material(Material source) { mainTexture = source.mainTexture; }

        public Texture mainTexture { get; set; }
    }

    public class Renderer : Component
    {
        private Material mMaterial;
        private bool mIsInstanced;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return mMaterial; }
            set { mMaterial = value; mIsInstanced = false; }
        }

        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!mIsInstanced && mMaterial != null) mMaterial = new Material(mMaterial);
                mIsInstanced = true;
                return mMaterial;
            }
            set { mMaterial = value; mIsInstanced = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Color32 backgroundColor { get; set; }

        public static Camera[] allCameras
        {
            get { return Engine.mObjects.SelectMany(o => o.mComponents).OfType<Camera>().Where(c => c.enabled).ToArray(); }
        }

        public void Render()
        {
            if (targetTexture == null) return;
            for (var i = 0; i < targetTexture.mPixels.Length; i++) targetTexture.mPixels[i] = backgroundColor;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// The new size applies immediately here; Unity applies a resolution change only once the
        /// current frame has finished.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() { return string.Format("RGBA({0}, {1}, {2}, {3})", r, g, b, a); }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return a > b ? a : b; }
    }
}
