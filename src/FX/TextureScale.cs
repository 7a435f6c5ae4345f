/*
 * Nearest-neighbour resize: all source pixels are read first, the new array is filled from them,
 * and then the texture is resized and given the new pixels.
 */
using UnityEngine;

namespace Blaze.FX
{
    public static class TextureScale
    {
        /// <summary>
        /// Resizes the texture in place, each new pixel taking the nearest source pixel.
        /// </summary>
        public static void Point(Texture2D texture, int width, int height)
        {
            var source = texture.GetPixels32();
            var sourceWidth = texture.width;
            var sourceHeight = texture.height;
            var pixels = new Color32[width * height];

            for (var y = 0; y < height; ++y)
            {
                // Integer division floors, so the row stays below sourceHeight; shrinking 4x4 to
                // 2x2, y=1 picks source row 2 (offset 8) and x=1 column 2, pixel 10.
                var sourceRow = y * sourceHeight / height * sourceWidth;
                for (var x = 0; x < width; ++x)
                {
                    pixels[y * width + x] = source[sourceRow + x * sourceWidth / width];
                }
            }

            texture.Resize(width, height);
            texture.SetPixels32(pixels);
            texture.Apply();
        }
    }
}
