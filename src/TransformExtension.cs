using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// Transform helpers for clearing children, resetting local pose and stretching a
    /// RectTransform.
    /// </summary>
    public static class TransformExtension
    {
        /// <summary>
        /// 删除所有子对象
        /// </summary>
        /// <param name="transform"></param>
        public static void DestroyChildren(this Transform transform)
        {
            // Object.Destroy takes effect later in the frame, so childCount and the indexes stay
            // stable while this loop runs.
            for (int i = 0; i < transform.childCount; ++i)
            {
                var child = transform.GetChild(i);
                Object.Destroy(child.gameObject);
            }
        }

        public static void ResetLocal(this Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        public static void Stretch(this RectTransform rectTransform)
        {
            // Anchors at the parent's corners with zero offsets, so the rect fills the parent
            // exactly.
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }
    }
}
