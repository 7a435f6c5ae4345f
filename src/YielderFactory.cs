using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Hands out the engine's yield instructions; the end-of-frame one is shared.
    /// </summary>
    public static class YielderFactory
    {
        private static readonly WaitForEndOfFrame mWaitForEndOfFrame = new WaitForEndOfFrame();

        public static WaitForSeconds WaitForSeconds(float seconds)
        {
            return new WaitForSeconds(seconds);
        }

        public static WaitForEndOfFrame WaitForEndOfFrame()
        {
            return mWaitForEndOfFrame;
        }
    }
}
