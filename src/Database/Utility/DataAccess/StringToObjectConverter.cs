/*
 * Parses text into a boxed value of a type chosen by its full CLR name, reporting parse failure
 * through the error flag. The Type overload resolves the name and delegates to the string
 * overload. Numbers and dates are parsed with TryParse under the current culture, so the same text
 * can give different values on machines with different settings.
 */
using System;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class StringToObjectConverter
    {
        public static StringToObjectConverter Instance { get; } = new StringToObjectConverter();
        
		internal StringToObjectConverter() { }

        /// <summary>
        /// A null Type throws when FullName is read.
        /// </summary>
        public object StringToObjctInCorrectType(string parameterValue, Type parameterType, out bool error)
        {
            return StringToObjctInCorrectType(parameterValue, parameterType.FullName, out error);
        }

        public object StringToObjctInCorrectType(string parameterValue, string parameterType, out bool error)
        {
            object retVal = null;
            error = false;
            // Type names with no case fall through with null and error false. This includes
            // nullable types such as System.Int32?, whose FullName is System.Nullable`1[...], and
            // types such as Boolean or Guid. Callers cannot tell that result apart from a null
            // string.
            switch (parameterType)
            {
                case "System.Int64":
                    {
                        long t;
                        // Text out of range for the target type fails the parse and sets error:
                        // "40000" for Int16 or "256" for Byte. Null or empty text also sets error,
                        // and the result stays null.
                        if (Int64.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Int32":
                    {
                        int t;
                        if (Int32.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Int16":
                    {
                        short t;
                        if (Int16.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Byte":
                    {
                        byte t;
                        if (Byte.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Decimal":
                    {
                        decimal t;
                        if (Decimal.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                // Dates use the current culture's formats, so "03/04/2020" can mean March or
                // April.
                case "System.DateTime":
                    {
                        DateTime t;
                        if (DateTime.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Single":
                    {
                        Single t;
                        if (Single.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                case "System.Double":
                    {
                        double t;
                        if (Double.TryParse(parameterValue, out t))
                        {
                            retVal = t;
                        }
                        else
                        {
                            error = true;
                        }
                    }
                    break;
                // Strings are passed through unchanged, including null, and never set error.
                case "System.String":
                    retVal = parameterValue;
                    break;
            }
            return retVal;
        }
    }
}
