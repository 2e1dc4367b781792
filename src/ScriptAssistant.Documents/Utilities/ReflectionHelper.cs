/*
 * Both lookups start at the object's runtime type and walk up its base types until a level
 * declares the name, returning the member's current value from the given object. A name that no
 * level declares throws.
 */
using System.Reflection;

namespace Utilities
{
    /// <summary>Reads instance properties and fields by name, non-public ones included, from the type or its bases.</summary>
    public static class ReflectionHelper
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static object? GetPropertyValue(object obj, string name)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                // With DeclaredOnly each level is searched by itself, so private members of a base
                // class are reached, and a member hidden with new resolves to the most derived
                // one.
                var property = type.GetProperty(name, Flags | BindingFlags.DeclaredOnly);
                if (property != null) return property.GetValue(obj);
            }
            // Throwing here keeps a null return meaning the member exists and holds null.
            throw new MissingMemberException(obj.GetType().FullName, name);
        }

        public static object? GetFieldValue(object obj, string name)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(obj);
            }
            throw new MissingMemberException(obj.GetType().FullName, name);
        }
    }
}
