/*
 * Opens a connection for each reader and runs the command with CommandBehavior.CloseConnection, so
 * closing the reader closes its connection. The caller owns the reader and must dispose it; until
 * then the connection stays in DataBase's saved list, where CloseSavedConnections can close it.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Opens readers. Each reader has a connection of its own, closed when the reader closes, so
    /// that readers can be kept open one inside the other.
    /// </summary>
    public class DataReaderUtility
    {
        internal DataReaderUtility()
        {
        }

        public static DataReaderUtility Instance { get; } = new DataReaderUtility();

        public DbDataReader GetDataReader(string sql, params object[] parameterValues)
        {
            return GetDataReader(sql, CommandType.Text, parameterValues);
        }

        public DbDataReader GetDataReader(string sql, CommandType commandType, params object[] parameterValues)
        {
            DbConnection connection = null;
            try
            {
                // OpenConnection uses OneTimeConnectionString once if it is set, and otherwise the
                // current connection string.
                connection = DataBase.Instance.OpenConnection();
                DbCommand command = ParameterUtility.Instance.CreateCommand(connection, sql, commandType, parameterValues);
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception error)
            {
                // On any failure the connection, if it was opened, is disposed and the error is
                // kept in DbError, and the exception is rethrown with its stack.
                connection?.Dispose();
                DataBase.Instance.DbError = error;
                throw;
            }
        }

        public DbDataReader GetDataReaderWithDbParameters(string sql, params DbParameter[] parameters)
        {
            return GetDataReaderWithDbParameters(sql, CommandType.Text, parameters);
        }

        public DbDataReader GetDataReaderWithDbParameters(string sql, CommandType commandType, DbParameter[] parameters)
        {
            // DbParameter arrays are turned into plain values and then take the same path as the
            // overloads above.
            return GetDataReader(sql, commandType, ParameterUtility.AsValues(parameters));
        }
    }
}
