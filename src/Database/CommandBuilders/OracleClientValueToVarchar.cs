/*
 * Oracle renderer: hextoraw for bytes, to_date for dates, "number" as every identity type, and no
 * identity query.
 */
using System;
using System.Globalization;

namespace DataAccessLibrary.Database.CommandBuilders
{
    public class OracleClientValueToVarchar : DbValueToVarchar
    {

        public override string StatementTerminator => ";";

        public override string GetBinaryValue(byte[] value)
        {
            string result = "hextoraw('";
            // Each byte becomes two uppercase hex digits inside hextoraw, e.g. {0x0A, 0xFF}
            // gives "hextoraw('0AFF')".
            for (int i = 0; i < value.Length; result += value[i].ToString("X2"), i++) ;

            return result + "')";
        }

        public override string GetBooleanValue(bool value)
        {
            return value ? "1" : "0";
        }

        public override string GetDateTimeValue(DateTime value)
        {

            // Both sides use the 24-hour clock.
            return string.Format("to_date('{0}','yyyy-mm-dd hh24:mi:ss')", value.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public override string GetDecimalValue(object value)
        {
            // Invariant culture keeps "." as the decimal separator, so 1.5 renders as "1.5" under
            // any current culture.
            return Convert.ToDecimal(value).ToString(CultureInfo.InvariantCulture);
        }

        public override string GetIdentityType(Type dataType)
        {
            return "number";
        }

        public override string GetIdentityValue(string identityType)
        {
            // This provider supplies no identity query, so callers get null.
            return null;
        }

        public override string GetIntegerValue(object value)
        {
            return Convert.ToString(value);
        }

        public override string GetNullValue()
        {
            return "null";
        }

        public override string GetStringValue(object value)
        {
            // Embedded single quotes are doubled, e.g. it's becomes 'it''s'.
            return string.Format("'{0}'", Convert.ToString(value).Replace("'", "''"));
        }
    }
}
