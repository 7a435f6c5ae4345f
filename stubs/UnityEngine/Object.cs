// Stand-in for the Unity engine (not Unity's code): objects, game objects and components, with
// the engine's order of messages. Written from what the scripts under src/ call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        internal bool mIsDestroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a.mIsDestroyed;
            var bNull = ReferenceEquals(b, null) || b.mIsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return o != null; }

        public override bool Equals(object other) { return ReferenceEquals(this, other) || other == null && mIsDestroyed; }

        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) Engine.mPendingDestroys.Add(obj);
        }

        /// <summary>
        /// Makes a member-by-member copy. A copied GameObject shares its component list and
        /// transform with the original and is not added to Engine's objects, whereas Unity copies
        /// the whole hierarchy with new components.
        /// </summary>
        public static Object Instantiate(Object original) { return original.Clone(); }

        public static T Instantiate<T>(T original) where T : Object { return (T)original.Clone(); }

        public static T FindObjectOfType<T>() where T : Object
        {
            return Engine.mObjects.Where(o => o != null).SelectMany(o => o.mComponents).OfType<T>().FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// Given an object below the root, this marks the root so the whole hierarchy is kept.
        /// Unity keeps only root objects and ignores such a call.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.mDontDestroyOnLoad = true;
        }

        internal virtual Object Clone() { return (Object)MemberwiseClone(); }

        internal virtual void DestroyNow() { mIsDestroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> mComponents = new List<Component>();
        internal bool mDontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            mComponents.Add(transform);
            Engine.mObjects.Add(this);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject { get { return this; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            mComponents.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                behaviour.Send("Awake");
                if (behaviour.enabled) behaviour.Send("OnEnable");
                Engine.mPendingStarts.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type) { return mComponents.FirstOrDefault(c => c != null && type.IsInstanceOfType(c)); }

        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            collect(transform, found);
            return found.ToArray();
        }

        /// <summary>Calls the named method on every MonoBehaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var behaviour in mComponents.OfType<MonoBehaviour>().ToArray()) behaviour.Send(methodName);
        }

        private static void collect<T>(Transform node, List<T> found)
        {
            found.AddRange(node.gameObject.mComponents.Where(c => c != null).OfType<T>());
            foreach (var child in node.mChildren) collect(child, found);
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.mChildren.ToArray()) child.gameObject.DestroyNow();
            foreach (var component in mComponents.ToArray()) component.DestroyNow();
            transform.SetParent(null);
            Engine.mObjects.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }

        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }

        internal override void DestroyNow()
        {
            if (mIsDestroyed) return;
            var behaviour = this as MonoBehaviour;
            if (behaviour != null)
            {
                if (behaviour.enabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }
            gameObject.mComponents.Remove(this);
            base.DestroyNow();
            // Destroying a Transform destroys its whole GameObject here; Unity refuses to destroy
            // a Transform component.
            if (this is Transform && !gameObject.mIsDestroyed) gameObject.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool mEnabled = true;

        public bool enabled
        {
            get { return mEnabled; }
            set
            {
                if (mEnabled == value) return;
                mEnabled = value;
                var behaviour = this as MonoBehaviour;
                if (behaviour != null) behaviour.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool mStarted;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.mCoroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.IsDone = true;
        }

        /// <summary>Runs an engine message: a method of that name without parameters, private or not.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException);
                }
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> mChildren = new List<Transform>();

        public Transform()
        {
            localRotation = Quaternion.identity;
            localScale = Vector3.one;
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }

        public Transform parent { get; private set; }

        public Transform root { get { return parent == null ? this : parent.root; } }

        public int childCount { get { return mChildren.Count; } }

        public Transform GetChild(int index) { return mChildren[index]; }

        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.mChildren.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.mChildren.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
