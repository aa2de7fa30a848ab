/*
 * Orders two cell values under a column's type, the way a sort would need them. Nulls and DBNull
 * are settled first, strings and Guids take their own paths, and every other type is converted to
 * the given type and compared through IComparable. One shared instance is reached through
 * Instance.
 */
using System;
using System.Globalization;

namespace DataAccessLibrary.Utility.Base.Array
{
    public class DbConvertUtility
    {
        internal DbConvertUtility()
        {
        }

        public static DbConvertUtility Instance { get; } = new DbConvertUtility();

        /// <summary>
        /// Compares two values as the given type: below zero, zero or above zero; null and DBNull
        /// come first.
        /// </summary>
        public int Compare(Type type, object a, object b)
        {
            bool aNull = a == null || a is DBNull;
            bool bNull = b == null || b is DBNull;
            if (aNull || bNull)
            {
                // Two nulls are equal, and one null sorts before any value: (null, 5) gives -1 and
                // (5, DBNull) gives 1.
                return aNull == bNull ? 0 : aNull ? -1 : 1;
            }
            if (type == typeof(string))
            {
                // The ordinal comparison ignores culture, so "B" (code 66) comes before "a" (code
                // 97).
                return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
            }
            if (type == typeof(Guid))
            {
                // Both sides are parsed from their text, so a Guid and its string form compare the
                // same way.
                return new Guid(a.ToString()).CompareTo(new Guid(b.ToString()));
            }
            // Convert.ChangeType throws when a value does not convert, as "abc" to int does, and
            // the cast needs the target type to implement IComparable.
            return ((IComparable)Convert.ChangeType(a, type, CultureInfo.InvariantCulture)).CompareTo(Convert.ChangeType(b, type, CultureInfo.InvariantCulture));
        }
    }
}
