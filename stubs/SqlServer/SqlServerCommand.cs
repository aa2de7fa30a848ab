// SQL Server stand-in: a command that rewrites the T-SQL forms the library emits (TSql) and runs
// the result on PostgreSQL. Text parameters go as untyped literals, so that PostgreSQL converts
// them to the column's type as SQL Server converts varchar values.
namespace SqlServerStandIn
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using Npgsql;
    using NpgsqlTypes;

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private SqlServerConnection connection;

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlServerConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbTransaction DbTransaction { get => inner.Transaction; set => inner.Transaction = (NpgsqlTransaction)value; }

        public override void Cancel() => inner.Cancel();

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();

        public override int ExecuteNonQuery() => Run(c => c.ExecuteNonQuery());

        public override object ExecuteScalar() => Run(c => c.ExecuteScalar());

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run<DbDataReader>(c => new SqlServerDataReader(c.ExecuteReader(behavior)));

        private T Run<T>(Func<NpgsqlCommand, T> execute)
        {
            foreach (NpgsqlParameter parameter in inner.Parameters)
                PrepareParameter(parameter);
            string condition = null;
            var text = CommandType == CommandType.Text ? TSql.Rewrite(CommandText, out condition) : CommandText;
            inner.CommandType = CommandType;
            if (condition != null)
            {
                inner.CommandText = "select case when " + condition + " then 1 else 0 end";
                if (Convert.ToInt32(inner.ExecuteScalar()) == 0)
                    text = "do $$begin end$$";
            }
            inner.CommandText = text + TSql.KeepNameCase(CommandText);
            T result = execute(inner);
            // A dropped database ends the pooled connections to it, which SQL Server would refuse
            // to drop instead; the pools are cleared so that none of them is handed out again.
            if (text.Contains("with (force)"))
                NpgsqlConnection.ClearAllPools();
            return result;
        }

        private static void PrepareParameter(NpgsqlParameter parameter)
        {
            var value = parameter.Value;
            // SQL Server takes a NULL for a column of any type: it goes without a type.
            if (value == null || value is DBNull)
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            if (value == null || value is DBNull || parameter.NpgsqlDbType == NpgsqlDbType.Unknown)
                return;
            // SQL Server's datetime carries no time zone.
            if (value is DateTime && !(parameter.DbType == DbType.AnsiString || parameter.DbType == DbType.String))
            {
                parameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
                return;
            }
            var textType = parameter.DbType == DbType.AnsiString || parameter.DbType == DbType.String ||
                           parameter.DbType == DbType.AnsiStringFixedLength || parameter.DbType == DbType.StringFixedLength;
            if (value is string || (textType && !(value is byte[])))
            {
                parameter.Value = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            }
        }
    }
}
