/*
 * Gives the next key value after the current one, chosen by CLR type name. Numbers add one,
 * strings add one when they hold a whole number, and a Guid is new each time.
 */
using System;
using System.Globalization;

namespace DataAccessLibrary.DataAccess.Utility
{
    public class NextValueUtility
    {
        /// <summary>
        /// The key after the current one for the CLR type name (Int32, Int64, Decimal, String,
        /// Guid ...); a null current value gives the first key.
        /// </summary>
        public object GetNextValue(object currentValue, string typeName)
        {
            // Null and DBNull both mean no key yet, so each numeric type starts at 1 of its own
            // type.
            bool first = currentValue == null || currentValue is DBNull;
            switch (typeName)
            {
                case "Int16":
                    // The sum is an int, so it is cast back to keep the result an Int16.
                    return (short)(first ? 1 : Convert.ToInt16(currentValue) + 1);
                case "Int32":
                    return first ? 1 : Convert.ToInt32(currentValue) + 1;
                case "Int64":
                    return first ? 1L : Convert.ToInt64(currentValue) + 1;
                case "Byte":
                    return (byte)(first ? 1 : Convert.ToByte(currentValue) + 1);
                case "Decimal":
                    return first ? 1m : Convert.ToDecimal(currentValue) + 1;
                case "Double":
                    return first ? 1d : Convert.ToDouble(currentValue) + 1;
                case "Single":
                    return first ? 1f : Convert.ToSingle(currentValue) + 1;
                case "Guid":
                    return Guid.NewGuid();
                case "String":
                    // "41" gives "42", but "A7" does not parse and gets "1" appended, giving
                    // "A71".
                    return first ? "1" : long.TryParse(currentValue.ToString(), out long number) ? (number + 1).ToString(CultureInfo.InvariantCulture) : currentValue + "1";
                // The name must match exactly: "Int32", not "int".
                default:
                    throw new NotSupportedException("No next value for type " + typeName);
            }
        }
    }
}
