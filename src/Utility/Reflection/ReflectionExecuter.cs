/*
 * Reads and writes fields and properties by name through reflection, including non-public and
 * static ones. FindField walks up the base types, so a private field declared on an ancestor is
 * still found. A missing field or property makes a get return null and a set do nothing.
 */
using System;
using System.Reflection;

namespace DataAccessLibrary.Utility.Reflection
{
    /// <summary>
    /// Reads and sets members by name. A Type given as the target means its static field.
    /// </summary>
    public class ReflectionExecuter
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal ReflectionExecuter()
        {
        }

        public static ReflectionExecuter Instance { get; } = new ReflectionExecuter();

        private static FieldInfo FindField(Type type, string fieldName)
        {
            // GetField on a derived type does not see the private fields of a base type, so each
            // base type is asked in turn until one declares the name.
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, All | BindingFlags.FlattenHierarchy);
                if (field != null)
                {
                    return field;
                }
            }
            return null;
        }

        public object GetFieldValue(Type type, string fieldName, Type fieldType)
        {
            return FindField(type, fieldName)?.GetValue(null);
        }

        public object GetFieldValue(Type declaringType, object target, string fieldName, Type fieldType)
        {
            // A given declaringType is the type searched from; without one, the search starts at
            // the target's runtime type.
            return FindField(declaringType ?? target.GetType(), fieldName)?.GetValue(target);
        }

        public void SetFieldValue(object target, string fieldName, Type fieldType, object value)
        {
            Type type = target as Type ?? target.GetType();
            FindField(type, fieldName)?.SetValue(target is Type ? null : target, value);
        }

        public void SetPropertyValue(object target, string name, Type propertyType, object value, Type[] indexTypes, ParameterModifier[] modifiers, object[] index)
        {
            PropertyInfo property = target.GetType().GetProperty(name, All, null, propertyType, indexTypes ?? new Type[0], modifiers);
            // An empty index array counts as no index, as for an ordinary property.
            property?.SetValue(target, value, index != null && index.Length > 0 ? index : null);
        }
    }
}
