/*
 * Writes a script that reinserts the rows of a data reader into a table. Column names come from
 * the reader and are wrapped in the current database's delimiters. Each value becomes a SQL
 * literal through the current provider's DbValueToVarchar, chosen by the value's runtime type.
 */
using System;
using System.Data.Common;
using System.Text;
using DataAccessLibrary.Database.CommandBuilders;

namespace DataAccessLibrary.Internals.Database.GenSQL
{
    internal class SqlInsertGeneratorInternal
    {
        private SqlInsertGeneratorInternal()
        {
        }

        internal static SqlInsertGeneratorInternal Instance { get; } = new SqlInsertGeneratorInternal();

        /// <summary>
        /// One INSERT with literal values per row of the reader, each followed by the provider's
        /// statement terminator; the reader is closed.
        /// </summary>
        internal StringBuilder MakeInsertsFromDataReaderInternal(DbDataReader dataReader, string tableName)
        {
            // Fetched once, so every statement in the script uses the same provider's literals and
            // terminator.
            DbValueToVarchar literals = ValueToVarchar.Instance.CurrentValueToVarchar;
            var script = new StringBuilder();
            try
            {
                var columns = new string[dataReader.FieldCount];
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i] = DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter + dataReader.GetName(i) + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter;
                }
                // A reader with no rows gives an empty builder.
                while (dataReader.Read())
                {
                    var values = new string[columns.Length];
                    for (int i = 0; i < columns.Length; i++)
                    {
                        values[i] = Literal(literals, dataReader.GetValue(i));
                    }
                    // The table name goes in as given, without delimiters.
                    script.Append("INSERT INTO ").Append(tableName).Append(" (").Append(string.Join(", ", columns))
                          .Append(") VALUES (").Append(string.Join(", ", values)).Append(")").Append(literals.StatementTerminator);
                }
            }
            finally
            {
                // The reader is closed even when reading or a literal fails, so the caller's
                // reader is used up either way.
                dataReader.Close();
            }
            return script;
        }

        private static string Literal(DbValueToVarchar literals, object value)
        {
            // Null and DBNull are matched first. A type not listed here, such as a string, Guid or
            // char, falls through to the string form.
            switch (value)
            {
                case null:
                case DBNull _:
                    return literals.GetNullValue();
                case bool boolean:
                    return literals.GetBooleanValue(boolean);
                case DateTime date:
                    return literals.GetDateTimeValue(date);
                case byte[] binary:
                    return literals.GetBinaryValue(binary);
                case decimal _:
                case double _:
                case float _:
                    return literals.GetDecimalValue(value);
                case byte _:
                case short _:
                case int _:
                case long _:
                    return literals.GetIntegerValue(value);
                default:
                    return literals.GetStringValue(value);
            }
        }
    }
}
