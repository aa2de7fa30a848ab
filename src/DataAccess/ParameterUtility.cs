using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using DataAccessLibrary.Internals.Database.Utility;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// Provider parameters, and commands with their values bound: a "{i}" placeholder of the SQL
    /// text becomes a parameter that holds the i-th value; a value that already is a DbParameter
    /// is added as it is.
    /// </summary>
    public class ParameterUtility
    {
        internal ParameterUtility()
        {
        }

        public static ParameterUtility Instance { get; } = new ParameterUtility();

        private static readonly Regex Placeholder = new Regex(@"\{(\d+)\}");

        /// <summary>
        /// The prefix a parameter name takes in SQL text: "@", "?" for OleDb and Odbc, ":" for
        /// Oracle, or an added provider's own.
        /// </summary>
        internal string ParameterPrefix
        {
            get
            {
                string providerName = DataBase.Instance.ProviderName;
                if (providerName != null && DataBase.Instance.AddedProviders.ContainsKey(providerName))
                {
                    return DataBase.Instance.AddedProviders[providerName].ParameterPrefix;
                }
                return providerName == "System.Data.OleDb" || providerName == "System.Data.Odbc" ? "?"
                    : DataBase.Instance.ConvertNamesToUpperCase ? ":" : "@";
            }
        }

        public T GetParameter<T>(string name, DbType dbType, object value) where T : DbParameter
        {
            return GetParameter<T>(null, name, dbType, value);
        }

        /// <summary>
        /// A parameter of the given factory (null: the current one) named with the provider's
        /// prefix ("@name"); its SourceColumn is the bare name.
        /// </summary>
        public T GetParameter<T>(DbProviderFactory factory, string name, DbType dbType, object value) where T : DbParameter
        {
            DbParameter parameter = (factory ?? DataBase.Instance.Factory).CreateParameter();
            string prefix = ParameterPrefix;
            parameter.ParameterName = prefix == "?" ? "?" : prefix + name;
            parameter.SourceColumn = name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            return (T)parameter;
        }

        /// <summary>
        /// One parameter per key of fieldValues, holding its value, and the column list
        /// " (key1, key2)" appended to sql, in the same order.
        /// </summary>
        public void GetParameters<T>(Hashtable fieldValues, ref string sql, out T[] parameters, bool addNew, bool addModifiedSourceColumn) where T : DbParameter
        {
            DbParameter[] created = new DbParameter[0];
            CommandTextBuilderInternal.Instance.GetParameters(fieldValues, ref sql, ref created, addNew, addModifiedSourceColumn);
            foreach (DbParameter parameter in created)
            {
                parameter.Value = fieldValues[parameter.SourceColumn] ?? DBNull.Value;
            }
            sql = sql + " (" + string.Join(", ", created.Select(p => p.SourceColumn)) + ")";
            parameters = created.Cast<T>().ToArray();
        }

        /// <summary>
        /// Gives each parameter the DbType of the field its SourceColumn names.
        /// </summary>
        public void ArrangeParameters(DbParameter[] parameters, string[] fieldNames, Type[] fieldTypes)
        {
            foreach (DbParameter parameter in parameters.Where(p => p != null))
            {
                int index = Array.FindIndex(fieldNames, f => string.Equals(f, parameter.SourceColumn, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    parameter.DbType = Utility.DbTypeMapper.Instance.ToDbType(fieldTypes[index]);
                }
            }
        }

        /// <summary>
        /// New copies of the parameters (name, source column, type, value), for a new command.
        /// </summary>
        public DbParameter[] RefreshParameters(DbParameter[] parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            return parameters.Select(p =>
            {
                if (p == null)
                {
                    return null;
                }
                DbParameter copy = DataBase.Instance.Factory.CreateParameter();
                copy.ParameterName = p.ParameterName;
                copy.SourceColumn = p.SourceColumn;
                copy.DbType = p.DbType;
                copy.Value = p.Value;
                return copy;
            }).ToArray();
        }

        /// <summary>
        /// The parameters as values to bind, leaving out the null slots that callers leave.
        /// </summary>
        internal static object[] AsValues(DbParameter[] parameters)
        {
            return (parameters ?? new DbParameter[0]).Where(p => p != null).ToArray<object>();
        }

        /// <summary>
        /// A command on the connection with the text and the values bound.
        /// </summary>
        internal DbCommand CreateCommand(DbConnection connection, string sql, CommandType commandType, object[] values)
        {
            // The command comes from the factory of the connection it runs on, which may be a
            // one-time connection of another provider.
            DbCommand command = DataBase.GetFactory(DbProviderFactories.GetFactory(connection)).CreateCommand();
            command.Connection = connection;
            command.CommandType = commandType;
            values = values ?? new object[0];
            var created = new DbParameter[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (!(values[i] is DbParameter))
                {
                    created[i] = GetParameter<DbParameter>("p" + i, DbType.Object, values[i]);
                    if (values[i] != null && !(values[i] is DBNull))
                    {
                        created[i].DbType = Utility.DbTypeMapper.Instance.ToDbType(values[i].GetType());
                    }
                }
            }
            command.CommandText = Placeholder.Replace(sql, m =>
            {
                int index = int.Parse(m.Groups[1].Value);
                return index < values.Length ? (created[index]?.ParameterName ?? ((DbParameter)values[index]).ParameterName) : m.Value;
            });
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = created[i] ?? (DbParameter)values[i];
                if (created[i] == null || sql.Contains("{" + i + "}"))
                {
                    command.Parameters.Add(parameter);
                }
            }
            command.CommandText = DataBase.Instance.FilterCommandInternal(command.CommandText);
            return command;
        }

        /// <summary>
        /// Runs the work on a new open connection, closes it, and keeps a failure in DbError.
        /// </summary>
        internal T Execute<T>(string sql, CommandType commandType, object[] values, Func<DbCommand, T> work)
        {
            try
            {
                using (DbConnection connection = DataBase.Instance.OpenConnection())
                using (DbCommand command = CreateCommand(connection, sql, commandType, values))
                {
                    T result = work(command);
                    DataBase.Instance.LogActionIfNeeded(command.CommandText);
                    return result;
                }
            }
            catch (Exception error)
            {
                DataBase.Instance.DbError = error;
                throw;
            }
        }
    }
}
