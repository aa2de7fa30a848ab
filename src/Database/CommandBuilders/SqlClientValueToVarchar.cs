/*
 * SQL Server renderer: 0x hex literals for bytes, convert with style 20 for dates, and a
 * scope_identity query cast to a type picked from the .NET key type.
 */
using System;
using System.Globalization;

namespace DataAccessLibrary.Database.CommandBuilders
{
    public class SqlClientValueToVarchar : DbValueToVarchar
    {
        /// <summary>
        /// The same GO separator that BatchDataBaseUtility uses for SQL Server.
        /// </summary>
        public override string StatementTerminator => "\nGO\n";

        public override string GetBinaryValue(byte[] value)
        {
            var result = "0x";
            // Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0x0AFF". An empty array
            // gives just "0x".
            for (var i = 0; i < value.Length; result += value[i].ToString("X2"), i++);
            
            return result;
        }

        public override string GetBooleanValue(bool value)
        {
            return value ? "1" : "0";
        }

        public override string GetDateTimeValue(DateTime value)
        {

            // Style 20 is the ODBC canonical yyyy-mm-dd hh:mi:ss form, on the 24-hour clock.
            return string.Format("convert(datetime,'{0}',20)", value.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public override string GetDecimalValue(object value)
        {
            // Invariant culture keeps "." as the decimal separator whatever the current culture
            // is.
            return Convert.ToDecimal(value).ToString(CultureInfo.InvariantCulture);
        }

        public override string GetIdentityType(Type dataType)
        {
            string result;
            // Matched on the simple type name. SByte gives tinyint, and any unlisted name, Int32
            // and Byte included, gives int.
            switch (dataType.Name)
            {
                case "Int16":
                    result = "smallint";
                    break;
                case "SByte":
                    result = "tinyint";
                    break;
                case "Int64":
                    result = "bigint";
                    break;
                case "Decimal":
                    result = "decimal";
                    break;
                default:
                    result = "int";
                    break;
            }

            return result;
        }

        public override string GetIdentityValue(string identityType)
        {
            // The type is inserted as is, e.g. "bigint" gives "SELECT CAST(scope_identity() AS
            // bigint)".
            return "SELECT CAST(scope_identity() AS " + identityType + ")";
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
            // Embedded single quotes are doubled before the value is wrapped in quotes.
            return string.Format("'{0}'", Convert.ToString(value).Replace("'", "''"));
        }
    }
}
