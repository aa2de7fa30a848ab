/*
 * Builds SQL-Server-style connection strings from separate parts and installs them as the global
 * DataBase connection setting. Every BuildConnectionString overload funnels into the
 * seven-argument form, passing null for any part it lacks. Every InitializeConnectionString
 * overload either builds a string that way or takes one ready-made, then ends in the two-argument
 * form, which swaps a new ConnectionStringSettings into DataBase.Instance. A null provider name at
 * any step resolves to the provider DataBase already has, so these calls keep the current provider
 * unless one is named.
 */
using System.Configuration;
using DataAccessLibrary.DataAccess;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class ConnectionStringInitializer
    {
        #region Constructor

        internal ConnectionStringInitializer()
        {
        }

        #endregion

        #region Public Properties and Methods

        #region Instance

        /// <summary>
        /// Stateless shared instance; the internal constructor means code outside this assembly
        /// cannot create others.
        /// </summary>
        public static ConnectionStringInitializer Instance { get; } = new ConnectionStringInitializer();

        #endregion

        #region BuildConnectionString

        public string BuildConnectionString(string userName, string userPassword, string dataSourceName, string databaseName, bool usePersistSecurityInfo)
        {
            return BuildConnectionString(userName, userPassword, dataSourceName, databaseName, usePersistSecurityInfo, null, null);
        }

        public string BuildConnectionString(string userName, string userPassword, string dataSourceName, bool usePersistSecurityInfo)
        {
            return BuildConnectionString(userName, userPassword, dataSourceName, null, usePersistSecurityInfo, null, null);
        }

        public string BuildConnectionString(string dataSourceName, bool usePersistSecurityInfo)
        {
            return BuildConnectionString(null, null, dataSourceName, null, usePersistSecurityInfo, null, null);
        }

        /// <summary>
        /// Pairs are appended in a fixed order: user, password, provider, data source, catalog,
        /// persist flag. For example ("sa", "pw", "srv", "db", false, null, null) yields "User
        /// ID=sa;Password=pw;Data Source=srv;Initial Catalog=db;Persist Security Info=False;".
        /// </summary>
        public string BuildConnectionString(string userName, string userPassword, string dataSourceName, string databaseName, bool usePersistSecurityInfo, string oleDbProviderName, string extendedProperties)
        {
            string userPair;
            string passwordPair = "";

            // With no user name the string falls back to integrated login through
            // Trusted_Connection; a password given without a user is still appended.
            if (!string.IsNullOrEmpty(userName))
            {
                userPair = "User ID=" + userName + ";";
            }
            else
            {
                userPair = "Trusted_Connection=True;";
            }

            if (!string.IsNullOrEmpty(userPassword))
            {
                passwordPair = "Password=" + userPassword + ";";
            }

            string oleDbProviderPair = "";
            // Extended Properties is written only together with a provider; if it is passed alone
            // it is dropped.
            if (!string.IsNullOrEmpty(oleDbProviderName))
            {
                oleDbProviderPair = "Provider=" + oleDbProviderName + ";";
                if (!string.IsNullOrEmpty(extendedProperties))
                {
                    oleDbProviderPair = oleDbProviderPair + "Extended Properties=" + extendedProperties + ";";
                }
            }

            // Data Source is always emitted, so a null name gives "Data Source=;".
            string dataSourcePair = "Data Source=" + dataSourceName + ";";

            string initialCatalogPair = "";
            if (!string.IsNullOrEmpty(databaseName))
            {
                initialCatalogPair = "Initial Catalog=" + databaseName + ";";
            }

            // Persist Security Info is always written, as True or False.
            string persistSecurityInfoPair = "Persist Security Info=";
            if (usePersistSecurityInfo)
            {
                persistSecurityInfoPair += "True;";
            }
            else
            {
                persistSecurityInfoPair += "False;";
            }

            string connectionString = userPair + passwordPair + oleDbProviderPair + dataSourcePair + initialCatalogPair + persistSecurityInfoPair;
            return connectionString;
        }

        #endregion

        #region InitializeConnectionString

        public void InitializeConnectionString(string connectionString, string providerName)
        {
            // Shorter overloads arrive here with null, which means keep whatever provider
            // DataBase.Instance already has.
            if (providerName == null)
            {
                providerName = DataBase.Instance.ProviderName;
            }
            // The settings are named after DataBase.Instance.ConnectionStringToRead, so they take
            // the place of the entry DataBase reads; the previous settings object is replaced, not
            // edited.
            DataBase.Instance.ConnectionString = new ConnectionStringSettings(DataBase.Instance.ConnectionStringToRead, connectionString, providerName);
        }

        public void InitializeConnectionString(string connectionString)
        {
            InitializeConnectionString(connectionString, null);
        }

        public void InitializeConnectionString(string userName, string userPassword, string dataSourceName, string databaseName, bool usePersistSecurityInfo)
        {
            InitializeConnectionString(userName, userPassword, dataSourceName, databaseName, usePersistSecurityInfo, null);
        }

        /// <summary>
        /// Method used to set the ConnectioString setting of the DataBase object through all the different parameter used into a OleDb SqlServer connection string
        /// </summary>
        /// <param name="userName">The user</param>
        /// <param name="userPassword">The user password</param>
        /// <param name="dataSourceName">The name of the data source instance</param>
        /// <param name="databaseName">The name of the database to connect to</param>
        public void InitializeConnectionString(string userName, string userPassword, string dataSourceName, string databaseName, bool usePersistSecurityInfo, string providerName)
        {
            if (providerName == null)
            {
                providerName = DataBase.Instance.ProviderName;
            }
            // The provider and extended-properties slots are always null here, so strings built by
            // InitializeConnectionString never contain those pairs.
            string connectionString = BuildConnectionString(userName, userPassword, dataSourceName, databaseName, usePersistSecurityInfo, null, null);
            InitializeConnectionString(connectionString, providerName);
        }

        /// <summary>
        /// No database name is passed, so the built string has no Initial Catalog pair.
        /// </summary>
        public void InitializeConnectionString(string userName, string userPassword, string dataSourceName, bool usePersistSecurityInfo)
        {
            InitializeConnectionString(userName, userPassword, dataSourceName, null, usePersistSecurityInfo, null);
        }

        public void InitializeConnectionString(string userName, string userPassword, string dataSourceName, bool usePersistSecurityInfo, string providerName)
        {
            if (providerName == null)
            {
                providerName = DataBase.Instance.ProviderName;
            }
            string connectionString = BuildConnectionString(userName, userPassword, dataSourceName, null, usePersistSecurityInfo, null, null);
            InitializeConnectionString(connectionString, providerName);
        }

        /// <summary>
        /// Only a data source is given, so the string uses Trusted_Connection=True and has no
        /// catalog.
        /// </summary>
        public void InitializeConnectionString(string dataSourceName, bool usePersistSecurityInfo)
        {
            InitializeConnectionString(null, null, dataSourceName, null, usePersistSecurityInfo, null);
        }

        public void InitializeConnectionString(string dataSourceName, bool usePersistSecurityInfo, string providerName)
        {
            if (providerName == null)
            {
                providerName = DataBase.Instance.ProviderName;
            }
            string connectionString = BuildConnectionString(null, null, dataSourceName, null, usePersistSecurityInfo, null, null);
            InitializeConnectionString(connectionString, providerName);
        }

        #endregion

        #endregion
    }
}
