using System;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Properties;
using System.Configuration;

namespace DataAccessLibrary.Utility.Database.DataAccessUtility
{
    public class ConnectionTester
    {
        /// <summary>
        /// It is not possible create instance from outside of this class.
        /// </summary>
        internal ConnectionTester()
        {
        }

        /// <summary>
        /// Replaces the connection string on the shared DataBase.Instance and leaves it set
        /// afterwards, so later work uses the tested connection. Success means no exception was
        /// thrown; nothing is returned.
        /// </summary>
        public void TestConnection(string providerName, string connectionString)
        {
            // Use direct assign instead of String.Format since all the parameters are optional.
            DataBase.Instance.ConnectionString = new ConnectionStringSettings("ConnectionString", connectionString, providerName);
            // Read from settings ("select getdate()" by default). The result is read as a DateTime
            // and discarded.
            var command = Settings.Default.TestConnectionCommand;
            ScalarUtility.Instance.GetScalar<DateTime>(command);

        }

        /// <summary>
        /// Singleton reference.
        /// </summary>
        public static ConnectionTester Instance { get; } = new ConnectionTester();

    }
}
