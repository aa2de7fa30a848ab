using System.Data.Common;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Utility.DataAccess;
using SqlServerStandIn;

namespace DataAccessLibrary.Tests
{
    /// <summary>
    /// Registers the SQL Server stand-in as the host does, and points the library at the test
    /// database through its own ConnectionStringInitializer.
    /// </summary>
    public static class TestDatabase
    {
        public const string ConnectionString = "Data Source=localhost;Initial Catalog=dal_test;User ID=dal;Password=dal";

        public static void Use()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerFactory.Instance);
            ConnectionStringInitializer.Instance.InitializeConnectionString(ConnectionString, "System.Data.SqlClient");
        }

        /// <summary>
        /// Drops the tables that exist, in the order given.
        /// </summary>
        public static void DropTables(params string[] tables)
        {
            foreach (string table in tables)
                SetUtility.Instance.SetData("if exists (select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = {0}) drop table " + table, table);
        }
    }
}
