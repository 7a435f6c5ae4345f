/*
 * Forwards Unity's visibility callbacks for a Renderer to UnityEvents that other code can
 * subscribe to. Get returns a listener already present in the target or its children, or attaches
 * one to the first Renderer found there. The listener must sit on the Renderer's own GameObject,
 * because that is where Unity sends these messages.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Blaze
{
    /// <summary>
    /// 脚本用法参考于：
    /// http://answers.unity3d.com/questions/1139391/render-event-function-for-mesh-in-child-gameobject.html
    /// </summary>
    public class RenderEventListener : MonoBehaviour
    {
        private UnityEvent mBecameInvisible;
        private UnityEvent mBecameVisible;

        public UnityEvent BecameInvisible
        {
            get
            {
                // The event is created on first access, so subscribers always receive a usable
                // object.
                if (mBecameInvisible == null)
                {
                    mBecameInvisible = new UnityEvent();
                }
                return mBecameInvisible;
            }
        }

        public UnityEvent BecameVisible
        {
            get
            {
                if (mBecameVisible == null)
                {
                    mBecameVisible = new UnityEvent();
                }
                return mBecameVisible;
            }
        }

        public static RenderEventListener Get(GameObject target)
        {
            var listener = target.GetComponentInChildren<RenderEventListener>();
            if (listener == null)
            {
                listener = target.GetComponentInChildren<Renderer>().gameObject.GetOrAddComponent<RenderEventListener>();
            }
            return listener;
        }

        private void OnBecameInvisible()
        {
            // Stays null until someone reads BecameInvisible, so with no subscribers the callback
            // does nothing.
            if (mBecameInvisible != null)
            {
                mBecameInvisible.Invoke();
            }
        }

        private void OnBecameVisible()
        {
            if (mBecameVisible != null)
            {
                mBecameVisible.Invoke();
            }
        }
    }
}
