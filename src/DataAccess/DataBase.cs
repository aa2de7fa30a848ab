using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Database.Providers;
using DataAccessLibrary.Model.Delegates.DataAccess;
using DataAccessLibrary.Properties;

namespace DataAccessLibrary.DataAccess
{
    /// <summary>
    /// The process-wide current database: its connection string, provider and dialect, the last
    /// error, and the logged tables.
    /// </summary>
    public class DataBase
    {
        private ConnectionStringSettings connectionString;
        private readonly List<DbConnection> savedConnections = new List<DbConnection>();

        internal DataBase()
        {
        }

        public static DataBase Instance { get; } = new DataBase();

        #region Connection

        /// <summary>
        /// The name of the connectionStrings entry used while ConnectionString is not set.
        /// </summary>
        public string ConnectionStringToRead { get; set; } = "ConnectionString";

        public ConnectionStringSettings ConnectionString
        {
            get
            {
                return connectionString ?? global::DataAccessLibrary.Database.Utility.Configuration.ConfigurationManager.Instance.ConnectionStrings[ConnectionStringToRead];
            }
            set { connectionString = value; }
        }

        /// <summary>
        /// Used for the next connection only.
        /// </summary>
        public ConnectionStringSettings OneTimeConnectionString { get; set; }

        public string ProviderName
        {
            get { return ConnectionString?.ProviderName; }
        }

        public DbProviderFactory Factory
        {
            get { return GetFactory(DbProviderFactories.GetFactory(ProviderName)); }
        }

        /// <summary>
        /// The factory, wrapped for logging when LogEnabled is set.
        /// </summary>
        internal static DbProviderFactory GetFactory(DbProviderFactory factory)
        {
            if (string.Equals(Settings.Default.LogEnabled, "True", StringComparison.OrdinalIgnoreCase))
            {
                factory = (DbProviderFactory)Activator.CreateInstance(typeof(LoggerProviderFactory<>).MakeGenericType(factory.GetType()));
            }
            return factory;
        }

        /// <summary>
        /// An open connection to the current database (or to OneTimeConnectionString, once).
        /// </summary>
        internal DbConnection OpenConnection()
        {
            ConnectionStringSettings settings = OneTimeConnectionString ?? ConnectionString;
            OneTimeConnectionString = null;
            if (settings == null)
            {
                throw new ConfigurationErrorsException("No connection string named " + ConnectionStringToRead);
            }
            DbConnection connection = GetFactory(DbProviderFactories.GetFactory(settings.ProviderName)).CreateConnection();
            connection.ConnectionString = PatchConnectionStringValue(settings.ConnectionString);
            connection.Open();
            lock (savedConnections)
            {
                savedConnections.Add(connection);
            }
            connection.StateChange += (sender, e) =>
            {
                if (e.CurrentState == ConnectionState.Closed)
                {
                    lock (savedConnections)
                    {
                        savedConnections.Remove((DbConnection)sender);
                    }
                }
            };
            return connection;
        }

        /// <summary>
        /// Outside a web host the whole process is one session.
        /// </summary>
        public string SessionId
        {
            get { return "Process"; }
        }

        /// <summary>
        /// Closes the connections of the session that readers still hold open.
        /// </summary>
        public void CloseSavedConnections(string sessionId)
        {
            DbConnection[] connections;
            lock (savedConnections)
            {
                connections = savedConnections.ToArray();
            }
            foreach (DbConnection connection in connections)
            {
                connection.Close();
            }
        }

        public bool DoDisposeClosingConnections { get; set; } = true;

        public string PatchConnectionStringValue(string connectionStringValue)
        {
            Func<string, string> patch = ConnectionStringPatcher.Instance.PatchConnectionString;
            return patch != null ? patch(connectionStringValue) : connectionStringValue;
        }

        #endregion

        #region Dialect

        private bool IsOracle
        {
            get { return ProviderName == "System.Data.OracleClient" || ProviderName == "Oracle.DataAccess.Client" || ProviderName == "Oracle.ManagedDataAccess.Client"; }
        }

        public string BeginDelimiter
        {
            get { return ProviderName == "System.Data.SqlClient" || ProviderName == "System.Data.OleDb" ? "[" : IsOracle ? "\"" : ""; }
        }

        public string EndDelimiter
        {
            get { return ProviderName == "System.Data.SqlClient" || ProviderName == "System.Data.OleDb" ? "]" : IsOracle ? "\"" : ""; }
        }

        public bool ConvertNamesToUpperCase
        {
            get { return IsOracle; }
        }

        /// <summary>
        /// The longest identifier the provider takes.
        /// </summary>
        public int MaxFieldLenght
        {
            get { return IsOracle ? 30 : 128; }
        }

        /// <summary>
        /// How much of the start of a shortened identifier is kept.
        /// </summary>
        public int FirstPartLenght
        {
            get { return MaxFieldLenght / 2; }
        }

        public void PatchIdentifier(ref string identifier, int skipPrefixLength, bool addCounter)
        {
            IdentifierPatcher.Instance.PatchIdentifier(ref identifier, skipPrefixLength, addCounter, MaxFieldLenght, FirstPartLenght);
        }

        /// <summary>
        /// Providers the library does not know, filled by the caller.
        /// </summary>
        public Dictionary<string, AddedProvider> AddedProviders { get; } = new Dictionary<string, AddedProvider>();

        public bool DoResolveConflicts { get; set; }

        #endregion

        #region Errors, filter and logging

        public Exception DbError { get; set; }

        /// <summary>
        /// Passes a command text through the security filter.
        /// </summary>
        public string FilterCommandInternal(string commandText)
        {
            string text = commandText.TrimStart().ToLowerInvariant();
            return global::DataAccessLibrary.Database.Security.CustomArrayTypeGenerator.Instance.AddWhereToCommandText(commandText,
                text.StartsWith("select"), text.StartsWith("insert"), text.StartsWith("update"), text.StartsWith("delete"));
        }

        public bool IsLoggingEnabled { get; set; }

        /// <summary>
        /// Table name, and whether inserts, updates and deletes on it are logged.
        /// </summary>
        public List<WritableTuplet<string, bool, bool, bool>> LoggedTables { get; } = new List<WritableTuplet<string, bool, bool, bool>>();

        public ProcessActionIfNeededDelegate ProcessActionIfNeeded { get; set; }

        private static readonly Regex ChangeStatement = new Regex(@"^\s*(insert\s+into|update|delete\s+from|delete)\s+([\[\]""\w.]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// After a statement has run: an insert, update or delete on a logged table calls
        /// ProcessActionIfNeeded.
        /// </summary>
        internal void LogActionIfNeeded(string commandText)
        {
            if (!IsLoggingEnabled || ProcessActionIfNeeded == null || commandText == null)
            {
                return;
            }
            Match match = ChangeStatement.Match(commandText);
            if (!match.Success)
            {
                return;
            }
            string verb = match.Groups[1].Value.Substring(0, 6).ToLowerInvariant();
            string table = NameCleaner.Instance.CleanTableName(match.Groups[2].Value);
            string action = verb == "insert" ? "Insert" : verb == "update" ? "Update" : "Delete";
            foreach (WritableTuplet<string, bool, bool, bool> logged in LoggedTables)
            {
                if (string.Equals(NameCleaner.Instance.CleanTableName(logged.Item1), table, StringComparison.OrdinalIgnoreCase) && (action == "Insert" ? logged.Item2 : action == "Update" ? logged.Item3 : logged.Item4))
                {
                    ProcessActionIfNeeded(action, logged.Item1);
                }
            }
        }

        #endregion
    }
}
