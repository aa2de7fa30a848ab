using System;
using System.Data;
using System.Data.Common;
using DataAccessLibrary.DataAccess.Types;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Runs statements that return no rows.
    /// </summary>
    public class SetUtility
    {
        internal SetUtility()
        {
        }

        public static SetUtility Instance { get; } = new SetUtility();

        /// <summary>
        /// Runs the statement with the values bound to its {0}, {1} ... placeholders and gives the
        /// number of rows changed.
        /// </summary>
        public int SetData(string sql, params object[] parameterValues)
        {
            return ParameterUtility.Instance.Execute(sql, CommandType.Text, parameterValues, command => command.ExecuteNonQuery());
        }

        public int SetDataWithDbParameters(string sql, DbParameter[] parameters)
        {
            return SetDataWithDbParameters(sql, CommandType.Text, parameters);
        }

        public int SetDataWithDbParameters(string sql, CommandType commandType, DbParameter[] parameters)
        {
            return ParameterUtility.Instance.Execute(sql, commandType, ParameterUtility.AsValues(parameters),
                command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// The statement that widens a column to the size: "ALTER TABLE t ALTER COLUMN c varchar(n)".
        /// </summary>
        public string AlterColumnSize(string tableName, string columnName, Type columnType, int size)
        {
            var field = new Database.StatementBuilder.TableField
            {
                FieldName = columnName,
                FieldType = DatabaseTypes.Instance.DotNetToDbType(columnType, out _),
                StringSize = size,
                AllowNull = true
            };
            return "ALTER TABLE " + tableName + " ALTER COLUMN " + field;
        }
    }
}
