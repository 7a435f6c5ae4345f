/*
 * Runs Initialize once when the Unity runtime loads, and a static flag makes every later call
 * return at once.
 */
using UnityEngine;

namespace Blaze.I18N
{
    public static class LocalizationManager
    {
        private static bool mIsInitialized;

        [RuntimeInitializeOnLoadMethod]
        public static void Initialize()
        {
            if (mIsInitialized)
            {
                return;
            }

            mIsInitialized = true;
        }
    }
}
