using System;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Utility.Database.DataAccessUtility;
using Xunit;

namespace DataAccessLibrary.Tests
{
    public class ConnectionTests
    {
        public ConnectionTests()
        {
            TestDatabase.Use();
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
    }
}
