/*
 * At Start, replaces the renderer's texture with a copy of its main texture. The copy is
 * downscaled by SampleLevel with point sampling, blurred once with radius Strengh and set on a
 * material copy, so the shared material is left as it was. OnDestroy destroys both copies.
 */
using UnityEngine;

namespace Blaze.FX
{
    public class TextureBlurStaticEffect : MonoBehaviour
    {
        [Range(0.1f, 1)]
        public float SampleLevel = 0.125f;

        [Range(0, 20)]
        public int Strengh = 5;

        private Texture2D mClone;
        private Material mMaterial;

        // Use this for initialization
        private void Start()
        {
            var renderer = GetComponent<MeshRenderer>();

            var original = (Texture2D)renderer.sharedMaterial.mainTexture;

            var clone = mClone = Instantiate(original);
            var width = (int)(original.width * SampleLevel);
            var height = (int)(original.height * SampleLevel);
            TextureScale.Point(clone, width, height);

            var pixels = clone.GetPixels32();

            var stackBlur = new StackBlur(clone.width, clone.height, Strengh);
            stackBlur.Apply(pixels, Strengh);

            clone.SetPixels32(pixels);
            // The second argument makes the texture no longer readable, freeing its CPU-side pixel
            // copy.
            clone.Apply(false, true);

            renderer.material = mMaterial = new Material(renderer.sharedMaterial)
                                {
                                    mainTexture = clone
                                };
        }

        // The copy and the material made at Start go with the component.
        private void OnDestroy()
        {
            Destroy(mClone);
            Destroy(mMaterial);
        }
    }
}
