/*
 * Checks how the library builds, installs, tests, persists and patches connection strings, and
 * that commands still answer when logging is switched on. Each test first points the library at
 * the test database through TestDatabase.Use. Several tests change shared singletons such as
 * DataBase.Instance, ConnectionStringPatcher, the settings object and the Trace listeners, and
 * those tests put the old state back in a finally block.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Utility.DataAccess;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.Database.DataAccessUtility;
using SqlServerStandIn;
using Xunit;
using LibraryConfiguration = DataAccessLibrary.Database.Utility.Configuration.ConfigurationManager;

namespace DataAccessLibrary.Tests
{
    public class ConnectionTests
    {
        public ConnectionTests()
        {
            TestDatabase.Use();
        }

        [Fact]
        public void BuiltConnectionStringsAreInstalledAndUsed()
        {
            // The fields come out in a fixed order: user, password, source, catalog, then Persist
            // Security Info taken from the last argument.
            Assert.Equal("User ID=dal;Password=dal;Data Source=localhost;Initial Catalog=dal_test;Persist Security Info=False;",
                ConnectionStringInitializer.Instance.BuildConnectionString("dal", "dal", "localhost", "dal_test", false));

            // The trusted form logs in as the machine's user.
            ConnectionStringInitializer.Instance.InitializeConnectionString(null, null, "localhost", "dal_test", true, "System.Data.SqlClient");
            // With no user or password given, the installed string carries Trusted_Connection, and
            // db_name() confirms the connection opened on the requested catalog.
            Assert.StartsWith("Trusted_Connection=True;", DataBase.Instance.ConnectionString.ConnectionString);
            Assert.Equal("dal_test", ScalarUtility.Instance.GetScalar<string>("select db_name()"));
        }

        [Fact]
        public void TestConnectionRunsTheTestCommandOnTheGivenDatabase()
        {
            ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString);
            // Testing a connection also installs the given provider as the current one.
            Assert.Equal("System.Data.SqlClient", DataBase.Instance.ProviderName);
        }

        [Fact]
        public void TestConnectionThrowsOnAWrongPasswordOrDatabase()
        {
            Assert.ThrowsAny<Exception>(() => ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString.Replace("Password=dal", "Password=wrong")));
            Assert.ThrowsAny<Exception>(() => ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString.Replace("dal_test", "no_such_db")));
            // A failed test leaves its error in DbError.
            Assert.NotNull(DataBase.Instance.DbError);
        }

        [Fact]
        public void TestConnectSwapsTheLoginOfTheConfiguredEntry()
        {
            // TestConnect gives null when the login works and throws with the message "Login
            // Failed" when it does not.
            Assert.Null(ConnectionStringTester.Instance.TestConnect("localhost", "dal", "dal"));
            Exception failed = Assert.ThrowsAny<Exception>(() => ConnectionStringTester.Instance.TestConnect("localhost", "dal", "wrong"));
            Assert.Equal("Login Failed", failed.Message);
        }

        [Fact]
        public void PersistedConnectionStringIsSavedAndReadBack()
        {
            ConnectionStringPersister persister = ConnectionStringPersister.Instance;
            persister.ConnectionString = new ConnectionStringSettings("Saved", TestDatabase.ConnectionString, "System.Data.SqlClient");
            // Setting the property writes ConnectionString.config into the application's base
            // directory.
            Assert.Contains("dal_test", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectionString.config")));

            persister.ConnectionString = null;
            // Both the property and the cached application entry are cleared, so
            // LoadConnectionStringsSettings has to read the file again.
            HttpContext.Instance.Application["Persisted-ConnectionString"] = null;
            persister.LoadConnectionStringsSettings();
            Assert.Equal(TestDatabase.ConnectionString, persister.ConnectionString.ConnectionString);

            persister.GetPartsFromConectionString(persister.ConnectionString, out string dataSource, out string catalog, out string user, out string password);
            Assert.Equal(new[] { "localhost", "dal_test", "dal", "dal" }, new[] { dataSource, catalog, user, password });
            // The value is split at its first '=' only, so a password that contains '=' keeps the
            // rest, here "a=b".
            persister.GetPartsFromConectionString(new ConnectionStringSettings("Eq", "Data Source=h;Password=a=b"), out dataSource, out catalog, out user, out password);
            Assert.Equal("a=b", password);
        }

        [Fact]
        public void ConfiguredConnectionStringsArePatchedAndSessionPatchesKept()
        {
            // The delegate is applied whenever a configured string is read; it is cleared in
            // finally so later tests see unpatched strings.
            ConnectionStringPatcher.Instance.PatchConnectionString = value => value + ";Application Name=patched";
            try
            {
                Assert.EndsWith("Application Name=patched", LibraryConfiguration.Instance.ConnectionStrings["ConnectionString"].ConnectionString);
            }
            finally
            {
                ConnectionStringPatcher.Instance.PatchConnectionString = null;
            }
            // App setting patches are kept per key as delegates and are handed back as stored.
            LibraryConfiguration.Instance.PatchAppSettingValues["key"] = value => value.ToUpper();
            Assert.Equal("V", LibraryConfiguration.Instance.PatchAppSettingValues["key"]("v"));
            Assert.NotNull(LibraryConfiguration.Instance.GetSection("connectionStrings"));
        }

        [Fact]
        public void WithLoggingOnCommandsAreLoggedAndStillAnswer()
        {
            // The settings class is reached by reflection on the library assembly, and its Default
            // instance is changed in place, which is why LogEnabled is reset in finally.
            var settings = (ApplicationSettingsBase)typeof(DataBase).Assembly.GetType("DataAccessLibrary.Properties.Settings").GetProperty("Default").GetValue(null);
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            TestDatabase.DropTables("logged_item");
            SetUtility.Instance.SetData("create table logged_item (id int not null primary key, name varchar(20))");
            SetUtility.Instance.SetData("insert into logged_item values (1, 'a')");
            settings["LogEnabled"] = "True";
            try
            {
                // With logging on, the factory is a LoggerProviderFactory wrapping the SQL Server
                // factory.
                Assert.IsType<LoggerProviderFactory<SqlServerFactory>>(DataBase.Instance.Factory);
                // Format arguments such as {0} are sent as parameters, which is why the logged
                // text shows "@" where the 2 stood.
                Assert.Equal(42, ScalarUtility.Instance.GetScalar<int>("select 40 + {0}", 2));
                Assert.Equal("a", DataSetUtility.Instance.GetDataSet("select name from logged_item where id = {0}", 1).Tables[0].Rows[0][0]);

                // A table read by a plain select is changed and saved back.
                DataTable table = DataTableUtility.Instance.GetDataTableFromSelect("select * from logged_item");
                table.Rows[0]["name"] = "b";
                Assert.Equal(1, SaveUtility.Instance.SaveDataTable(table, "logged_item", false));
                Assert.Equal("b", ScalarUtility.Instance.GetScalar<string>("select name from logged_item"));
                // The listener buffers its output, so it is flushed before the log text is read.
                Trace.Flush();
                Assert.Contains("select 40 + @", log.ToString());
                Assert.Contains("select name from logged_item where id = @", log.ToString());
                // This bracketed upper-case select is not text the test wrote, so the library
                // produced and logged it while reading or saving the table.
                Assert.Contains("SELECT * FROM [logged_item]", log.ToString());
            }
            finally
            {
                settings["LogEnabled"] = "False";
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
