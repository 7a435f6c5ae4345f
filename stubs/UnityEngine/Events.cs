// Stand-in for the Unity engine (not Unity's code): events and the uGUI components the scripts name.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> mListeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { mListeners.Add(call); }

        public void RemoveListener(UnityAction call) { mListeners.Remove(call); }

        public void Invoke()
        {
            foreach (var listener in mListeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
    }

    public class RawImage : MonoBehaviour
    {
    }

    public class Text : MonoBehaviour
    {
    }
}
