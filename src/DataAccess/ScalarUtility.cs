using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Runs a query and gives the first column of its first row.
    /// </summary>
    public class ScalarUtility
    {
        internal ScalarUtility()
        {
        }

        public static ScalarUtility Instance { get; } = new ScalarUtility();

        public T GetScalar<T>(string sql, params object[] parameterValues)
        {
            return Convert<T>(ParameterUtility.Instance.Execute(sql, CommandType.Text, parameterValues, command => command.ExecuteScalar()));
        }

        public T GetScalarWithDbParameters<T>(string sql, CommandType commandType, DbParameter[] parameters)
        {
            return Convert<T>(ParameterUtility.Instance.Execute(sql, commandType, ParameterUtility.AsValues(parameters),
                command => command.ExecuteScalar()));
        }

        /// <summary>
        /// As T; as object, no row gives null and a null value DBNull.
        /// </summary>
        private static T Convert<T>(object value)
        {
            if (typeof(T) == typeof(object) || value is T)
            {
                return (T)value;
            }
            return value == null || value is DBNull ? default(T) : (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
