/*
 * Marks a field with an optional service Type; the parameterless constructor leaves Service null.
 */
using System;

namespace Blaze
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ImportAttribute : Attribute
    {
        public readonly Type Service;

        public ImportAttribute()
        {
        }
        
        public ImportAttribute(Type serviceType)
        {
            this.Service = serviceType;
        }
    }
}
