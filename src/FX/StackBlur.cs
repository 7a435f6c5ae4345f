/*
 * Blurs a row-major Color32 image in place, using the size given at construction, and approximates
 * a Gaussian with two passes of a sliding triangle-weighted window. The horizontal pass writes
 * per-channel results into mR, mG and mB. The vertical pass reads those and writes back into the
 * caller's array, setting alpha to 1. Running sums are updated as the window slides, so the cost
 * per pixel does not grow with the radius, and mDv turns each weighted sum into an average by
 * table lookup. Edge pixels are repeated beyond the image borders.
 */
using System;
using UnityEngine;

namespace Blaze.FX
{
    public class StackBlur
    {
        private readonly int[] mVmin;
        private int[] mDv;
        private Color32[] mStack;

        private readonly int mWidth;
        private readonly int mHeight;
        private readonly int[] mR;
        private readonly int[] mG;
        private readonly int[] mB;

        private int mMaxRadius;

        public StackBlur(int width, int height, int maxRadius = 20)
        {
            mWidth = width;
            mHeight = height;

            // The scratch channels hold one value per pixel, so the array passed to Apply must
            // hold at least width*height entries.
            var size = width * height;
            mR = new int[size];
            mG = new int[size];
            mB = new int[size];

            // Shared by both passes: it holds column indices in the horizontal pass and row
            // offsets in the vertical one.
            mVmin = new int[Math.Max(width, height)];

            mMaxRadius = maxRadius;

            realloc();
        }

        public void Apply(Color32[] pixels, int radius)
        {
            if (radius < 1) {
                return;
            }

            // The lookup table and stack only grow; a smaller radius later reuses the larger
            // buffers.
            if (radius > mMaxRadius) {
                mMaxRadius = radius;

                realloc();
            }

            var w = mWidth;
            var h = mHeight;
            var wm = w - 1;
            var hm = h - 1;
            var div = radius + radius + 1;
            int stackStart;
            int x, y, i, p, yi, yw;
            int rSum, gSum, bSum, rOutSum, gOutSum, bOutSum, rInSum, gInSum, bInSum;

            // Shift binds looser than addition, so this is (div+1)/2 = radius+1, and divsum
            // becomes (radius+1)^2, the total of the weights; for radius 2 the weights 1,2,3,2,1
            // sum to 9.
            var divsum = div + 1 >> 1;
            divsum *= divsum;

            // Entry i is i/divsum; a weighted sum reaches at most 255*divsum, so 256*divsum
            // entries cover every possible sum.
            for (i = 0; i < 256 * divsum; i++) {
                mDv[i] = (i / divsum);
            }

            yi = yw = 0;

            var radiusPlusOne = radius + 1;

            for (y = 0; y < h; y++) {
                bOutSum = gOutSum = rOutSum = 0;
                bInSum = gInSum = rInSum = 0;
                bSum = gSum = rSum = 0;

                // Fills the window for x=0: positions left of the row repeat its first pixel and,
                // on rows narrower than the radius, its last. The centre and left half go into the
                // out sums, the right half into the in sums.
                for (i = -radius; i <= radius; i++) {
                    var color = pixels[yi + Math.Min(wm, Math.Max(i, 0))];
                    mStack[i + radius] = color;

                    var rbs = radiusPlusOne - Math.Abs(i);
                    rSum += color.r * rbs;
                    gSum += color.g * rbs;
                    bSum += color.b * rbs;

                    if (i > 0) {
                        rInSum += color.r;
                        gInSum += color.g;
                        bInSum += color.b;
                    } else {
                        rOutSum += color.r;
                        gOutSum += color.g;
                        bOutSum += color.b;
                    }
                }

                var stackpointer = radius;

                for (x = 0; x < w; x++) {
                    mR[yi] = mDv[rSum];
                    mG[yi] = mDv[gSum];
                    mB[yi] = mDv[bSum];

                    // Lowering each left-side sample by one weight step slides the triangle one
                    // pixel to the right.
                    rSum -= rOutSum;
                    gSum -= gOutSum;
                    bSum -= bOutSum;

                    // Index of the oldest, leftmost sample, which leaves the window and is
                    // replaced by the pixel radius+1 to the right, clamped to the last column.
                    stackStart = stackpointer - radius + div;
                    var color = mStack[stackStart % div];
                    rOutSum -= color.r;
                    gOutSum -= color.g;
                    bOutSum -= color.b;

                    // Incoming columns don't depend on the row, so they are worked out once, on
                    // the first row.
                    if (y == 0) {
                        mVmin[x] = Math.Min(x + radiusPlusOne, wm);
                    }

                    color = pixels[yw + mVmin[x]];
                    mStack[stackStart % div] = color;

                    rInSum += color.r;
                    gInSum += color.g;
                    bInSum += color.b;
                    rSum += rInSum;
                    gSum += gInSum;
                    bSum += bInSum;

                    // The new centre sample moves from the rising half to the falling half.
                    stackpointer = ++stackpointer % div;
                    color = mStack[stackpointer % div];

                    rOutSum += color.r;
                    gOutSum += color.g;
                    bOutSum += color.b;
                    rInSum -= color.r;
                    gInSum -= color.g;
                    bInSum -= color.b;
                    yi++;
                }

                yw += w;
            }

            for (x = 0; x < w; x++) {
                bOutSum = gOutSum = rOutSum = 0;
                bInSum = gInSum = rInSum = 0;
                bSum = gSum = rSum = 0;

                // Row offset of the top of the window; Math.Max clamps rows above the image to row
                // 0.
                var yp1 = -radius * w;
                for (i = -radius; i <= radius; i++) {
                    yi = Math.Max(0, yp1) + x;

                    var color = new Color32
                                {
                                    r = (byte)mR[yi],
                                    g = (byte)mG[yi],
                                    b = (byte)mB[yi],
                                    a = 1
                                };
                    mStack[i + radius] = color;

                    var rbs = radiusPlusOne - Math.Abs(i);
                    rSum += mR[yi] * rbs;
                    gSum += mG[yi] * rbs;
                    bSum += mB[yi] * rbs;

                    if (i > 0) {
                        rInSum += color.r;
                        gInSum += color.g;
                        bInSum += color.b;
                    } else {
                        rOutSum += color.r;
                        gOutSum += color.g;
                        bOutSum += color.b;
                    }

                    // Stops advancing at the last row, so in images shorter than the window the
                    // lower samples repeat the bottom row.
                    if (i < hm) {
                        yp1 += w;
                    }
                }

                yi = x;
                var stackpointer = radius;
                for (y = 0; y < h; y++) {
                    pixels[yi] = new Color32((byte)mDv[rSum], (byte)mDv[gSum], (byte)mDv[bSum], 1);

                    rSum -= rOutSum;
                    gSum -= gOutSum;
                    bSum -= bOutSum;

                    stackStart = stackpointer - radius + div;
                    var color = mStack[stackStart % div];

                    rOutSum -= color.r;
                    gOutSum -= color.g;
                    bOutSum -= color.b;

                    if (x == 0) {
                        // Overwrites the horizontal pass's column indices with row offsets,
                        // computed once, on the first column.
                        mVmin[y] = Math.Min(y + radiusPlusOne, hm) * w;
                    }

                    p = x + mVmin[y];

                    color = new Color32((byte)mR[p], (byte)mG[p], (byte)mB[p], 1);
                    mStack[stackStart % div] = color;

                    rInSum += color.r;
                    gInSum += color.g;
                    bInSum += color.b;
                    rSum += rInSum;
                    gSum += gInSum;
                    bSum += bInSum;

                    stackpointer = ++stackpointer % div;
                    color = mStack[stackpointer];

                    rOutSum += color.r;
                    gOutSum += color.g;
                    bOutSum += color.b;
                    rInSum -= color.r;
                    gInSum -= color.g;
                    bInSum -= color.b;

                    yi += w;
                }
            }
        }

        private void realloc()
        {
            // For the default radius 20 this gives div 41, divsum 441 and 112,896 table entries.
            var div = mMaxRadius + mMaxRadius + 1;
            var divsum = div + 1 >> 1;
            divsum *= divsum;
            mDv = new int[256 * divsum];
            mStack = new Color32[div];
        }
    }
}
