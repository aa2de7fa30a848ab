/*
 * Runs a select and gives its rows as a new DataTable. Each overload ends in
 * ParameterUtility.Execute, which opens a connection, binds the values to the "{i}" placeholders
 * and closes the connection once the reader is loaded.
 */
using System.Data;
using System.Data.Common;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Loads a query's rows into a DataTable.
    /// </summary>
    public class DataTableUtility
    {
        internal DataTableUtility()
        {
        }

        public static DataTableUtility Instance { get; } = new DataTableUtility();

        public DataTable GetDataTableFromSelect(string sql, params object[] parameterValues)
        {
            return GetDataTableFromSelect(sql, CommandType.Text, parameterValues);
        }

        public DataTable GetDataTableFromSelect(string sql, CommandType commandType, params object[] parameterValues)
        {
            return ParameterUtility.Instance.Execute(sql, commandType, parameterValues, command =>
            {
                var table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // Load builds the columns from the reader's schema and reads every row before
                    // the reader is disposed.
                    table.Load(reader);
                }
                return table;
            });
        }

        public DataTable GetDataTableFromSelectWithDbParameters(string sql, DbParameter[] parameters)
        {
            // Null slots are dropped first, so a "{i}" placeholder counts only the non-null
            // parameters.
            return GetDataTableFromSelect(sql, CommandType.Text, ParameterUtility.AsValues(parameters));
        }
    }
}
