/*
 * Holds the base types for localization: a target keeps an action, arguments and the Unity object
 * it changes, the generic target binds that object to a component of type T, and a descriptor
 * names a target type, gives its priority and adds it to the Localize object as a new component.
 */
using UnityEngine;

namespace Blaze.I18N
{
    /// <summary>
    /// Adding any target also adds a Localize component to the same object if none is there.
    /// </summary>
    [RequireComponent(typeof(Localize))]
    [AddComponentMenu("")]
    public abstract class LocalizeTarget : MonoBehaviour
    {
        public string   Action;
        public string[] Args;
        public Object   Target;

        public abstract void DoLocalize(Localize localize);

        public abstract bool IsValid(Localize localize);
    }

    public abstract class LocalizeTarget<T> : LocalizeTarget where T : Object
    {
        /// <summary>
        /// A Target component on another object is dropped for the T on the Localize object, while
        /// an Object that is not a component is kept. It returns false when no target remains.
        /// </summary>
        public override bool IsValid(Localize localize)
        {
            if (Target != null)
            {
                var component = Target as Component;
                if (component != null && component.gameObject != localize.gameObject)
                {
                    Target = null;
                }
            }

            if (Target == null)
            {
                Target = localize.GetComponent<T>();
            }

            return Target != null;
        }
    }

    public abstract class LocalizeTargetDescriptor
    {
        public string Name { get; protected set; }
        public int    Priority { get; protected set; }

        public abstract bool CanLocalize(Localize localize);
        public abstract LocalizeTarget CreateTarget(Localize localize);
        public abstract System.Type GetTargetType();
    }

    public abstract class LocalizeTargetDescriptor<T> : LocalizeTargetDescriptor where T : LocalizeTarget
    {
        public override LocalizeTarget CreateTarget(Localize localize)
        {
            return localize.gameObject.AddComponent<T>();
        }

        public override System.Type GetTargetType()
        {
            return typeof(T);
        }
    }

    public class LocalizeTargetDescriptorAttribute : System.Attribute
    {
        public string Name { get; set; }
        public int    Priority { get; set; }

        public LocalizeTargetDescriptorAttribute(string name)
        {
            Name = name;
        }
    }
}
