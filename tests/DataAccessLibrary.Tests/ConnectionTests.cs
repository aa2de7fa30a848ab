using System;
using System.Configuration;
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
            Assert.Equal("User ID=dal;Password=dal;Data Source=localhost;Initial Catalog=dal_test;Persist Security Info=False;",
                ConnectionStringInitializer.Instance.BuildConnectionString("dal", "dal", "localhost", "dal_test", false));

            // The trusted form logs in as the machine's user.
            ConnectionStringInitializer.Instance.InitializeConnectionString(null, null, "localhost", "dal_test", true, "System.Data.SqlClient");
            Assert.StartsWith("Trusted_Connection=True;", DataBase.Instance.ConnectionString.ConnectionString);
            Assert.Equal("dal_test", ScalarUtility.Instance.GetScalar<string>("select db_name()"));
        }

        [Fact]
        public void TestConnectionRunsTheTestCommandOnTheGivenDatabase()
        {
            ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString);
            Assert.Equal("System.Data.SqlClient", DataBase.Instance.ProviderName);
        }

        [Fact]
        public void TestConnectionThrowsOnAWrongPasswordOrDatabase()
        {
            Assert.ThrowsAny<Exception>(() => ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString.Replace("Password=dal", "Password=wrong")));
            Assert.ThrowsAny<Exception>(() => ConnectionTester.Instance.TestConnection("System.Data.SqlClient", TestDatabase.ConnectionString.Replace("dal_test", "no_such_db")));
            Assert.NotNull(DataBase.Instance.DbError);
        }

        [Fact]
        public void TestConnectSwapsTheLoginOfTheConfiguredEntry()
        {
            Assert.Null(ConnectionStringTester.Instance.TestConnect("localhost", "dal", "dal"));
            Exception failed = Assert.ThrowsAny<Exception>(() => ConnectionStringTester.Instance.TestConnect("localhost", "dal", "wrong"));
            Assert.Equal("Login Failed", failed.Message);
        }

        [Fact]
        public void PersistedConnectionStringIsSavedAndReadBack()
        {
            ConnectionStringPersister persister = ConnectionStringPersister.Instance;
            persister.ConnectionString = new ConnectionStringSettings("Saved", TestDatabase.ConnectionString, "System.Data.SqlClient");
            Assert.Contains("dal_test", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectionString.config")));

            persister.ConnectionString = null;
            HttpContext.Instance.Application["Persisted-ConnectionString"] = null;
            persister.LoadConnectionStringsSettings();
            Assert.Equal(TestDatabase.ConnectionString, persister.ConnectionString.ConnectionString);

            persister.GetPartsFromConectionString(persister.ConnectionString, out string dataSource, out string catalog, out string user, out string password);
            Assert.Equal(new[] { "localhost", "dal_test", "dal", "dal" }, new[] { dataSource, catalog, user, password });
        }

        [Fact]
        public void ConfiguredConnectionStringsArePatchedAndSessionPatchesKept()
        {
            ConnectionStringPatcher.Instance.PatchConnectionString = value => value + ";Application Name=patched";
            try
            {
                Assert.EndsWith("Application Name=patched", LibraryConfiguration.Instance.ConnectionStrings["ConnectionString"].ConnectionString);
            }
            finally
            {
                ConnectionStringPatcher.Instance.PatchConnectionString = null;
            }
            LibraryConfiguration.Instance.PatchAppSettingValues["key"] = value => value.ToUpper();
            Assert.Equal("V", LibraryConfiguration.Instance.PatchAppSettingValues["key"]("v"));
            Assert.NotNull(LibraryConfiguration.Instance.GetSection("connectionStrings"));
        }

        [Fact]
        public void WithLoggingOnCommandsAreLoggedAndStillAnswer()
        {
            var settings = (ApplicationSettingsBase)typeof(DataBase).Assembly.GetType("DataAccessLibrary.Properties.Settings").GetProperty("Default").GetValue(null);
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            settings["LogEnabled"] = "True";
            try
            {
                Assert.IsType<LoggerProviderFactory<SqlServerFactory>>(DataBase.Instance.Factory);
                Assert.Equal(42, ScalarUtility.Instance.GetScalar<int>("select 40 + {0}", 2));
                Trace.Flush();
                Assert.Contains("select 40 + @", log.ToString());
            }
            finally
            {
                settings["LogEnabled"] = "False";
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
