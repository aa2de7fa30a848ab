// SQL Server stand-in: a connection that takes a SQL Server connection string and opens the
// local PostgreSQL database of the same name, with dbo first on the search path.
namespace SqlServerStandIn
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using Npgsql;

    public sealed class SqlServerConnection : DbConnection
    {
        private string connectionString = "";

        internal NpgsqlConnection Inner { get; } = new NpgsqlConnection();

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value ?? "";
                Inner.ConnectionString = ToNpgsql(connectionString);
            }
        }

        private static string ToNpgsql(string sqlServerConnectionString)
        {
            if (sqlServerConnectionString.Length == 0)
                return "";
            // SqlClient's own parser: a keyword SqlClient rejects is rejected here too.
            var sql = new SqlConnectionStringBuilder(sqlServerConnectionString);
            var pg = new NpgsqlConnectionStringBuilder { Database = sql.InitialCatalog, SearchPath = "dbo,public" };
            if (sql.IntegratedSecurity)
            {
                // Integrated security becomes a logon over the local socket as the OS user, not
                // Windows authentication as in SqlClient.
                pg.Host = "/var/run/postgresql";
                pg.Username = Environment.UserName;
            }
            else
            {
                // The instance name or port after a backslash or comma is dropped, unlike
                // SqlClient, which connects to them.
                var host = sql.DataSource.Split('\\', ',')[0].Trim();
                pg.Host = host == "" || host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ? "localhost" : host;
                pg.Username = sql.UserID;
                pg.Password = sql.Password;
            }
            if (sql.ConnectTimeout > 0)
                pg.Timeout = Math.Min(sql.ConnectTimeout, 1024);
            return pg.ConnectionString;
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => new SqlServerCommand { Connection = this };

        protected override DbProviderFactory DbProviderFactory => SqlServerFactory.Instance;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
