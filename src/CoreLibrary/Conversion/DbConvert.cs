/*
 * Converts values read from a database into .NET types without failing on null or DBNull: those
 * give null, 0, false or DateTime.MinValue. Every other value goes through Convert with the
 * invariant culture, so results do not depend on the thread's culture.
 */
using System;
using System.Globalization;

namespace CoreLibrary.Conversion
{
    /// <summary>
    /// Conversions of database values that take null and DBNull: ToString gives null for them,
    /// the numbers 0, ToBoolean false.
    /// </summary>
    public class DbConvert
    {
        /// <summary>
        /// The constructor is internal, so code outside the assembly uses the shared Instance.
        /// </summary>
        internal DbConvert()
        {
        }

        public static DbConvert Instance { get; } = new DbConvert();

        private static bool IsNull(object value)
        {
            // DBNull is the value that readers and DataRows give for SQL NULL.
            return value == null || value is DBNull;
        }

        public string ToString(object value)
        {
            return IsNull(value) ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool ToBoolean(object value)
        {
            if (IsNull(value))
            {
                return false;
            }
            // Strings are first tried as numbers, so " 1 " gives true and "0.0" gives false;
            // NumberStyles.Any also accepts forms such as "1,000".
            if (value is string text)
            {
                text = text.Trim();
                if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double number))
                {
                    return number != 0;
                }
                // A blank string gives false, "True" or "false" are parsed, and any other text
                // such as "yes" makes bool.Parse throw FormatException.
                return text.Length != 0 && bool.Parse(text);
            }
            // Other values use Convert.ToBoolean: numbers are true when non-zero.
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public int ToInt32(object value)
        {
            // A string such as "12.7" throws FormatException, while a double 12.7 is rounded to
            // 13.
            return IsNull(value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public int? ToInt32OrNull(object value)
        {
            // Unlike ToInt32, this keeps NULL apart from a stored 0.
            return IsNull(value) ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public long ToInt64(object value)
        {
            return IsNull(value) ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public short ToInt16(object value)
        {
            return IsNull(value) ? (short)0 : Convert.ToInt16(value, CultureInfo.InvariantCulture);
        }

        public float ToSingle(object value)
        {
            return IsNull(value) ? 0 : Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        public double ToDouble(object value)
        {
            return IsNull(value) ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public decimal ToDecimal(object value)
        {
            return IsNull(value) ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public DateTime ToDateTime(object value)
        {
            // NULL becomes DateTime.MinValue, which callers must treat as "no date".
            return IsNull(value) ? DateTime.MinValue : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }
    }
}
