using UnityEngine;

namespace Blaze
{
    public static class GameObjectExtension
    {
        /// <summary>
        /// The existing component of type T, else a new one.
        /// </summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            var component = gameObject.GetComponent<T>();
            if (component == null)
            {
                component = gameObject.AddComponent<T>();
            }

            return component;
        }
    }
}
