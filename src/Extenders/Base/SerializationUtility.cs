/*
 * Derives names and item types from CLR types for the object serializer. Clean strips characters
 * that a plain name cannot hold, and the three name methods differ in how much of it they apply.
 * The item, key and value lookups look at the type itself first, then at the generic interface it
 * implements, and fall back to object.
 */
using System;
using System.Collections.Generic;

namespace DataAccessLibrary.Extenders.Base
{
    /// <summary>
    /// Names and item types that the object serializer derives from a type.
    /// </summary>
    public static class SerializationUtility
    {
        /// <summary>
        /// Null becomes empty. "Int32[]" becomes "Int32Array", "List`1" becomes "List1", and
        /// "Outer+Inner" or "System.Int32" lose their "+" and dots.
        /// </summary>
        private static string Clean(string name)
        {
            return (name ?? "").Replace("[]", "Array").Replace("`", "").Replace("'", "_").Replace(".", "").Replace("+", "");
        }

        /// <summary>
        /// The name a table is named after: the type's name, then the member's.
        /// </summary>
        public static string ExtractInversName(this Type type, string objectName)
        {
            return Clean(type.Name) + Clean(objectName);
        }

        /// <summary>
        /// The member's name; an empty one gives the type's full name.
        /// </summary>
        public static string ExtractName(this Type type, string objectName)
        {
            // The full name returned for an empty member is not cleaned, so it keeps its dots.
            return string.IsNullOrEmpty(objectName) ? type.FullName : Clean(objectName);
        }

        public static string ExtractFullName(this Type type, string objectName)
        {
            // Only quotes are replaced here and dots stay, so "System.String" with "Name" gives
            // "System.String.Name".
            return (type.FullName + (string.IsNullOrEmpty(objectName) ? "" : "." + objectName)).Replace("'", "_");
        }

        public static Type GetItemType(this Type collectionType)
        {
            if (collectionType.IsArray)
            {
                return collectionType.GetElementType();
            }
            // GetInterface finds the interface by its name, "IEnumerable`1", so a string gives
            // char, and a type with no generic IEnumerable gives object.
            Type enumerable = collectionType.IsGenericType && collectionType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? collectionType : collectionType.GetInterface(typeof(IEnumerable<>).Name);
            return enumerable != null ? enumerable.GetGenericArguments()[0] : typeof(object);
        }

        public static Type GetKeyType(this Type dictionaryType)
        {
            return DictionaryArgument(dictionaryType, 0);
        }

        public static Type GetValueType(this Type dictionaryType)
        {
            return DictionaryArgument(dictionaryType, 1);
        }

        private static Type DictionaryArgument(Type dictionaryType, int index)
        {
            Type dictionary = dictionaryType.IsGenericType && dictionaryType.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                ? dictionaryType : dictionaryType.GetInterface(typeof(IDictionary<,>).Name);
            return dictionary != null ? dictionary.GetGenericArguments()[index] : typeof(object);
        }
    }
}
