// SQL Server stand-in: the ADO.NET provider factory that a host registers as
// "System.Data.SqlClient". Its connections and commands take SQL Server connection strings and
// T-SQL and hand the work on to a local PostgreSQL through Npgsql.
namespace SqlServerStandIn
{
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using Npgsql;

    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        private SqlServerFactory()
        {
        }

        public override DbConnection CreateConnection() => new SqlServerConnection();

        public override DbCommand CreateCommand() => new SqlServerCommand();

        public override DbParameter CreateParameter() => new NpgsqlParameter();

        public override DbDataAdapter CreateDataAdapter() => new SqlServerDataAdapter();

        public override DbCommandBuilder CreateCommandBuilder() => new SqlServerCommandBuilder();

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqlConnectionStringBuilder();
    }

    // SQL Server stand-in: the data adapter; the base class does the work through the commands.
    // Like SqlClient's, it takes only commands of its own provider.
    public sealed class SqlServerDataAdapter : DbDataAdapter, IDbDataAdapter
    {
        private SqlServerCommand select, insert, update, delete;

        IDbCommand IDbDataAdapter.SelectCommand { get => select; set => select = (SqlServerCommand)value; }

        IDbCommand IDbDataAdapter.InsertCommand { get => insert; set => insert = (SqlServerCommand)value; }

        IDbCommand IDbDataAdapter.UpdateCommand { get => update; set => update = (SqlServerCommand)value; }

        IDbCommand IDbDataAdapter.DeleteCommand { get => delete; set => delete = (SqlServerCommand)value; }
    }

    // SQL Server stand-in: builds insert, update and delete commands with T-SQL delimiters and
    // @ parameters.
    public sealed class SqlServerCommandBuilder : DbCommandBuilder
    {
        public SqlServerCommandBuilder()
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
        }

        protected override void ApplyParameterInfo(DbParameter parameter, System.Data.DataRow row, System.Data.StatementType statementType, bool whereClause)
        {
        }

        protected override string GetParameterName(int parameterOrdinal) => "@p" + parameterOrdinal;

        protected override string GetParameterName(string parameterName) => "@" + parameterName;

        protected override string GetParameterPlaceholder(int parameterOrdinal) => "@p" + parameterOrdinal;

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
        }
    }
}
