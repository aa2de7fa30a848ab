/*
 * Lists and finds fields and properties by reflection for callers that need non-public or
 * inherited members as well as public ones. GetAllProperties and GetAllFields share one routine
 * that turns the flags into BindingFlags, adds the non-public members of base types when asked,
 * and drops compiler-generated members. GetProperty matches a property by name, return type and
 * index parameter types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DataAccessLibrary.Utility.Reflection
{
    public class ReflectionHelper
    {
        internal ReflectionHelper()
        {
        }

        public static ReflectionHelper Instance { get; } = new ReflectionHelper();

        /// <summary>
        /// The properties of the type: public ones, non-public ones, the non-public ones of its
        /// base types and static ones, as asked. Members the compiler generated are left out.
        /// </summary>
        public PropertyInfo[] GetAllProperties(Type type, bool publicMembers, bool nonPublicMembers, bool baseTypesMembers, bool staticMembers)
        {
            return GetAll(type, publicMembers, nonPublicMembers, baseTypesMembers, staticMembers, (t, flags) => t.GetProperties(flags));
        }

        public FieldInfo[] GetAllFields(Type type, bool publicMembers, bool nonPublicMembers, bool baseTypesMembers, bool staticMembers)
        {
            return GetAll(type, publicMembers, nonPublicMembers, baseTypesMembers, staticMembers, (t, flags) => t.GetFields(flags));
        }

        private static T[] GetAll<T>(Type type, bool publicMembers, bool nonPublicMembers, bool baseTypesMembers, bool staticMembers, Func<Type, BindingFlags, T[]> get)
            where T : MemberInfo
        {
            // Instance members are always asked for. With both publicMembers and nonPublicMembers
            // false, the flags name no visibility and reflection returns no members.
            BindingFlags flags = BindingFlags.Instance | (staticMembers ? BindingFlags.Static : 0) |
                                 (publicMembers ? BindingFlags.Public : 0) | (nonPublicMembers ? BindingFlags.NonPublic : 0);
            var members = new List<T>(get(type, flags));
            // Reflection does not return the private members of base types, so each ancestor below
            // object is read with DeclaredOnly. A member is added only if no member of the same
            // name is listed yet, which keeps the most derived one.
            if (nonPublicMembers && baseTypesMembers)
            {
                for (Type baseType = type.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
                {
                    members.AddRange(get(baseType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => !members.Any(known => known.Name == m.Name)));
                }
            }
            // Names containing '<' are compiler-made, such as the <Name>k__BackingField of an
            // auto-property, and are dropped even when the attribute check lets them through.
            return members.Where(m => !m.IsDefined(typeof(CompilerGeneratedAttribute), false) && !m.Name.Contains("<")).ToArray();
        }

        /// <summary>
        /// The named property, public or not; typeof(object) as return type takes any; null when
        /// there is none.
        /// </summary>
        public PropertyInfo GetProperty(Type type, Type returnType, string name, Type[] parameterTypes)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // A null return type and typeof(object) both accept any type. A null
                // parameterTypes accepts any index parameters, while an empty array matches only
                // properties that are not indexed.
                if (property.Name == name && (returnType == null || returnType == typeof(object) || property.PropertyType == returnType) &&
                    (parameterTypes == null || property.GetIndexParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes)))
                {
                    return property;
                }
            }
            return null;
        }
    }
}
